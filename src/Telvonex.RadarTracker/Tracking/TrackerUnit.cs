using System;
using System.Drawing;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Network;
using Telvonex.RadarTracker.Ptz;

namespace Telvonex.RadarTracker.Tracking
{
    public class TrackerUnit
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool Enabled { get; set; } = true;

        public bool IsMaintenance { get; set; }

        public bool IsPtzSupported { get; set; }

        public bool IsConfigured { get; set; } = true;

        public Device Device { get; set; } = new Device();

        public PtzInfo PtzInfo { get; set; }

        public Account OperatorAccount { get; set; }

        public CameraSpeed CameraSpeed { get; set; } = new CameraSpeed();

        public TrackingSettings TrackingSettings { get; set; }

        /// <summary>
        ///     Position on the map, in map units.
        /// </summary>
        public PointF MapPosition { get; set; }

        /// <summary>
        ///     Degrees clockwise from the map's +y axis: the radar's straight ahead, or the bearing at which the camera's pan reads 0.
        /// </summary>
        public double MapRotation { get; set; }

        /// <summary>
        ///     Height of a camera above the ground, in metres.
        /// </summary>
        public double Height { get; set; }
    }
}
