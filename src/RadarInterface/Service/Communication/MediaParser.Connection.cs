using System.Net;

namespace Telvonex.RadarService.Communication
{
    internal sealed partial class MediaParser
    {
        public MediaParser(string user, string password)
            : this()
        {
            throw new System.NotImplementedException();
        }

        public void Dispose() { throw new System.NotImplementedException(); }
    }
}
