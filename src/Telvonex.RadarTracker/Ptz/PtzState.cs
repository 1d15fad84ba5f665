using System;

namespace Telvonex.RadarTracker.Ptz
{
    /// <summary>
    ///     A camera's position in degrees; NaN while unknown.
    /// </summary>
    public class PtzState
    {
        public double Pan { get; set; } = double.NaN;

        public double Tilt { get; set; } = double.NaN;

        /// <summary>
        ///     ONVIF zoom, 0 (widest) to 1 (narrowest).
        /// </summary>
        public double Zoom { get; set; } = double.NaN;

        public double FieldOfView { get; set; } = double.NaN;

        public bool IsZoomMoving { get; set; }

        public DateTime RemoteTimestamp { get; set; }
    }
}
