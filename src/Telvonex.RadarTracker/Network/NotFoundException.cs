/*
 * Thrown by DeviceHttpClient when a device answers HTTP 404 Not Found.
 */
using System;

namespace Telvonex.RadarTracker.Network
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
