/*
 * Thrown when a request fails after the server certificate was rejected.
 */
using System;

namespace Telvonex.RadarTracker.Network
{
    public class TrustException : Exception
    {
        public TrustException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
