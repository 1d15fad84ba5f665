namespace TelvonexMediaParserLib
{
    public class TelvonexMediaParserClass : TelvonexMediaParser
    {
        public bool SynchronizeUsingRTCP { get; set; }
        public int NetworkTimeout { get; set; }
        public bool ShowLoginDialog { get; set; }
        public int NetworkSecurityFlags { get; set; }
        public string MediaUsername { get; set; }
        public string MediaPassword { get; set; }
        public string MediaURL { get; set; }
        public event ITelvonexMediaParserEvents_OnErrorEventHandler OnError;
        public event ITelvonexMediaParserEvents_OnMetaDataSampleEventHandler OnMetaDataSample;
        public void Connect(out int cookieId, out int numberOfStreams, out object mediaTypeBuffer) { throw new System.NotImplementedException(); }
        public void Start() { throw new System.NotImplementedException(); }
        public void Stop() { throw new System.NotImplementedException(); }
        public void Disconnect() { throw new System.NotImplementedException(); }
    }
}
