/*
 * Adds TLS 1.2 to the process-wide allowed protocols and keeps those already enabled.
 */
using System.Net;

namespace Telvonex.RadarTracker.Network
{
    public static class TlsSetting
    {
        public static void EnableTlsSetting()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
