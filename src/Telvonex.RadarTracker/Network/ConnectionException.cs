/*
 * Thrown for failed requests and for non-success statuses other than 401, 403 and 404.
 */
using System;

namespace Telvonex.RadarTracker.Network
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
