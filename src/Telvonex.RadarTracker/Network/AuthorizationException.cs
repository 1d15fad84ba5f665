/*
 * Thrown by DeviceHttpClient when a device answers HTTP 403 Forbidden.
 */
using System;

namespace Telvonex.RadarTracker.Network
{
    public class AuthorizationException : Exception
    {
        public AuthorizationException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
