/*
 * Event data reporting that a PTZ camera has started or stopped tracking.
 */
using System;
using Telvonex.RadarTracker.Ptz;

namespace Telvonex.RadarTracker.Service
{
    public class TrackingStateChangeEventArgs : EventArgs
    {
        public TrackingStateChangeEventArgs(PtzCamera ptzCamera, bool isTracking)
        {
            PtzCamera = ptzCamera;
            IsTracking = isTracking;
        }

        public PtzCamera PtzCamera { get; }

        public bool IsTracking { get; }
    }
}
