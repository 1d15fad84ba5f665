// Stands in for the Telvonex media parser COM library (TelvonexMediaParserLib), which cannot be had here.

namespace TelvonexMediaParserLib
{
    public interface TelvonexMediaParser
    {
        int NetworkSecurityFlags { get; set; }
        string MediaUsername { get; set; }
        string MediaPassword { get; set; }
        string MediaURL { get; set; }
        event ITelvonexMediaParserEvents_OnErrorEventHandler OnError;
        event ITelvonexMediaParserEvents_OnMetaDataSampleEventHandler OnMetaDataSample;
        void Connect(out int cookieId, out int numberOfStreams, out object mediaTypeBuffer);
        void Start();
        void Stop();
        void Disconnect();
    }
}
