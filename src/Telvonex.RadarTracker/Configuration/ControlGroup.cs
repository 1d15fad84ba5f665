/*
 * Describes a group of radars and cameras with a priority, a map, and alarm and schedule options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvonex.RadarTracker.Tracking;

namespace Telvonex.RadarTracker.Configuration
{
    public class ControlGroup
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public int Priority { get; set; }

        public List<TrackerUnit> RadarList { get; set; } = new List<TrackerUnit>();

        public List<TrackerUnit> CameraList { get; set; } = new List<TrackerUnit>();

        public Map Map { get; set; } = new Map();

        public bool IsNativeMap { get; set; }

        public bool OnlyTrackOnAlarm { get; set; }

        public bool UseSchedule { get; set; }

        public bool InverseSchedule { get; set; }

        public Schedule Schedule { get; set; }

        /// <summary>
        /// Returns true only if some radar reports IsConfigured, and an empty list gives false.
        /// VerifyControlGroupHasRadar below ignores IsConfigured and only checks that the list is
        /// not empty.
        /// </summary>
        public bool VerifyRadarIsConfigured()
        {
            return RadarList.Any(r => r.IsConfigured);
        }

        public bool VerifyControlGroupHasRadar()
        {
            return RadarList.Any();
        }
    }
}
