/*
 * Exception that carries only a message, with no inner exception.
 */
using System;

namespace Telvonex.RadarTracker.Ptz
{
    public class FieldOfViewException : Exception
    {
        public FieldOfViewException(string message)
            : base(message)
        {
        }
    }
}
