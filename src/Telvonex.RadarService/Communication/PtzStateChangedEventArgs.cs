/*
 * Event arguments that hand subscribers the PtzCamera whose state changed, fixed when the
 * arguments are constructed.
 */
using System;
using Telvonex.RadarTracker.Ptz;

namespace Telvonex.RadarService.Communication
{
    public class PtzStateChangedEventArgs : EventArgs
    {
        public PtzStateChangedEventArgs(PtzCamera camera)
        {
            Camera = camera;
        }

        public PtzCamera Camera { get; private set; }
    }
}
