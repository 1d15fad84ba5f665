using System.Net;

namespace Telvonex.RadarService.Communication
{
    internal sealed partial class MediaParser
    {
        public MediaParser(string user, string password)
            : this()
        {
            // Set before the parser is created, because CreateMediaParser copies the user name and
            // password from this field.
            credentials = new NetworkCredential(user, password);
            mediaParser = (TelvonexMediaParserLib.TelvonexMediaParser)MtaThreadExecutor.Execute(CreateMediaParser, null);
            mediaParser.OnError += MediaParser_OnError;
            mediaParser.OnMetaDataSample += MediaParser_OnMetaDataSample;
        }

        public void Dispose()
        {
            // Handlers are detached before Stop and Disconnect, so no error or sample callback
            // reaches this object during shutdown.
            mediaParser.OnError -= MediaParser_OnError;
            mediaParser.OnMetaDataSample -= MediaParser_OnMetaDataSample;
            mediaParser.Stop();
            mediaParser.Disconnect();
            connectionWorker.Dispose();
        }
    }
}
