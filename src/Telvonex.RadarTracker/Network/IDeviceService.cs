/*
 * Builds credentials and writes parameters for devices; the one-argument GetCredentials uses the
 * device's own account.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Telvonex.RadarTracker.Network
{
    public interface IDeviceService
    {
        ICredentials GetCredentials(Device device);

        ICredentials GetCredentials(Device device, Account account);

        bool WriteParameters(Device device, Dictionary<string, string> parameters, CancellationToken ct);
    }
}
