using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Telvonex.RadarTracker.Network
{
    public class DeviceService : IDeviceService
    {
        public ICredentials GetCredentials(Device device) { throw new System.NotImplementedException(); }

        public ICredentials GetCredentials(Device device, Account account) { throw new System.NotImplementedException(); }

        public bool WriteParameters(Device device, Dictionary<string, string> parameters, CancellationToken ct) { throw new System.NotImplementedException(); }
    }
}
