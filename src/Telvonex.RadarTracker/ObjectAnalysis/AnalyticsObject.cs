/*
 * A radar object with an id, a location and a class, plus exclusion, zone and crossline data and a
 * ghost timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Telvonex.RadarTracker.ObjectAnalysis
{
    public class AnalyticsObject
    {
        private bool isGhost;
        private DateTime ghostSince;

        public AnalyticsObject(int objectId, PointF location, ClassificationType type)
        {
            ObjectId = objectId;
            Location = location;
            Type = type;
        }

        public int ObjectId { get; }

        /// <summary>
        ///     Location in map units.
        /// </summary>
        public PointF Location { get; }

        public ClassificationType Type { get; }

        /// <summary>
        /// Only a change from false to true starts the ghost timer. Setting true again keeps the
        /// original start, and clearing the flag lets the next set restart it.
        /// </summary>
        public bool IsGhost
        {
            get => isGhost;
            set
            {
                if (value && !isGhost)
                {
                    ghostSince = DateTime.Now;
                }

                isGhost = value;
            }
        }

        public bool IsExcluded { get; set; }

        public double TrackedMeter { get; set; }

        public List<int> IncludeZoneIdList { get; set; } = new List<int>();

        public List<Scenario> IncludeCrosslineList { get; set; } = new List<Scenario>();

        /// <summary>
        /// Returns the time since the object became a ghost by the local clock, for example 2.5 s
        /// after it was flagged, and zero while it is not a ghost.
        /// </summary>
        public TimeSpan GetTimeWithGhostTimerRemoved()
        {
            return isGhost ? DateTime.Now - ghostSince : TimeSpan.Zero;
        }
    }
}
