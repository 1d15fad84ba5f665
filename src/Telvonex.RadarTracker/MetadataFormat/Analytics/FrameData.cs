using System;
using System.Collections.Generic;
using Telvonex.RadarTracker.ObjectAnalysis;

namespace Telvonex.RadarTracker.MetadataFormat.Analytics
{
    /// <summary>
    ///     A radar frame: its objects carry their location in radar metres (radar at the origin, y straight ahead).
    /// </summary>
    public class FrameData
    {
        public DateTime UtcTime { get; set; }

        public List<AnalyticsObject> Objects { get; set; } = new List<AnalyticsObject>();
    }
}
