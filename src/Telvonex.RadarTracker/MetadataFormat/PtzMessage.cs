using System;

namespace Telvonex.RadarTracker.MetadataFormat
{
    /// <summary>
    ///     A PTZ status sample, in ONVIF units: pan and tilt -1..1, zoom 0..1.
    /// </summary>
    public class PtzMessage
    {
        public double Pan { get; set; } = double.NaN;

        public double Tilt { get; set; } = double.NaN;

        public double Zoom { get; set; } = double.NaN;

        public bool IsZoomMoving { get; set; }

        public DateTime UtcTime { get; set; }
    }
}
