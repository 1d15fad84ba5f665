/*
 * Bit flags for device connection security; Https selects the HTTPS scheme and port.
 */
using System;

namespace Telvonex.RadarTracker.Network
{
    [Flags]
    public enum SecurityFlags
    {
        None = 0,
        Https = 1
    }
}
