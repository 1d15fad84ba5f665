/*
 * Mutable record of one PTZ camera's error and tracking flags and its device state. The camera
 * reference is fixed at creation, while the other values can be replaced.
 */
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Service;

namespace Telvonex.RadarTracker.Tracking
{
    public class PtzCameraState
    {
        public PtzCameraState(bool errorState, bool trackingState, PtzCamera ptzCamera, DeviceState deviceState)
        {
            ErrorState = errorState;
            TrackingState = trackingState;
            PtzCamera = ptzCamera;
            DeviceState = deviceState;
        }

        public bool ErrorState { get; set; }

        public bool TrackingState { get; set; }

        public PtzCamera PtzCamera { get; }

        public DeviceState DeviceState { get; set; }
    }
}
