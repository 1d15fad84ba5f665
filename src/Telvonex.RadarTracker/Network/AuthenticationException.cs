/*
 * Thrown by DeviceHttpClient when a device answers HTTP 401 Unauthorized.
 */
using System;

namespace Telvonex.RadarTracker.Network
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
