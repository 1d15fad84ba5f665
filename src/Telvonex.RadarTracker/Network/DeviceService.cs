/*
 * Builds device credentials and writes device parameters with one blocking GET whose body must
 * read OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace Telvonex.RadarTracker.Network
{
    public class DeviceService : IDeviceService
    {
        public ICredentials GetCredentials(Device device)
        {
            return GetCredentials(device, device.Account);
        }

        public ICredentials GetCredentials(Device device, Account account)
        {
            var credential = new NetworkCredential(account.UserName, account.Password);
            var credentialCache = new CredentialCache();
            // Basic and Digest are registered on both the HTTP and HTTPS base URIs, so the
            // credentials answer either challenge whichever scheme is used.
            foreach (var baseUri in new[] { new Uri("http://" + device.Host + ":" + device.HttpPort), new Uri("https://" + device.Host + ":" + device.HttpsPort) })
            {
                credentialCache.Add(baseUri, "Basic", credential);
                credentialCache.Add(baseUri, "Digest", credential);
            }

            return credentialCache;
        }

        public bool WriteParameters(Device device, Dictionary<string, string> parameters, CancellationToken ct)
        {
            // Keys and values are percent-escaped, so {"a b": "1&2"} becomes a%20b=1%262; an empty
            // dictionary leaves only the trailing "&".
            var query = string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            var uri = new Uri(DeviceHttpClient.GetBaseUri(device), "/telvonex-cgi/param.cgi?action=update&" + query);
            // Blocks until the request completes; GetResult rethrows the Network exceptions
            // unwrapped rather than as an AggregateException.
            var answer = DeviceHttpClient.GetStringAsync(uri, GetCredentials(device), ct).GetAwaiter().GetResult();
            return answer.Trim() == "OK";
        }
    }
}
