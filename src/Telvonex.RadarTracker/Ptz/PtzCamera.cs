/*
 * Per-camera tracking state: the unit, its PTZ state, its target pan, tilt and field of view, and
 * the ids of tracked objects.
 */
using System;
using System.Collections.Generic;
using Telvonex.RadarTracker.Tracking;

namespace Telvonex.RadarTracker.Ptz
{
    public class PtzCamera
    {
        public PtzCamera(TrackerUnit trackerUnit)
        {
            TrackerUnit = trackerUnit;
        }

        public TrackerUnit TrackerUnit { get; private set; }

        public PtzState PtzState { get; set; }

        public TimeSpan RequestTime { get; set; }

        public List<int> TrackingObjectsIdList { get; set; } = new List<int>();

        public double TargetPan { get; set; }

        public double TargetTilt { get; set; }

        public double TargetFov { get; set; }

        public bool NewTarget { get; set; }

        /// <summary>
        /// With keepPtzInfo set, a replacement unit that lacks PtzInfo inherits the current unit's,
        /// written into the passed object; a unit with its own PtzInfo keeps it.
        /// </summary>
        public void UpdateTrackerUnit(TrackerUnit trackerUnit, bool keepPtzInfo)
        {
            if (keepPtzInfo && trackerUnit.PtzInfo == null)
            {
                trackerUnit.PtzInfo = TrackerUnit.PtzInfo;
            }

            TrackerUnit = trackerUnit;
        }
    }
}
