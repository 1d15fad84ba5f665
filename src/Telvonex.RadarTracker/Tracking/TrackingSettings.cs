/*
 * Per-unit tracking options: tracking parameters, object-class filters and a scenario, each with a
 * switch to turn it on.
 */
using System.Collections.Generic;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.ObjectAnalysis;

namespace Telvonex.RadarTracker.Tracking
{
    public class TrackingSettings
    {
        public TrackingParameters TrackingParameters { get; set; }

        public bool UseObjectClassFilters { get; set; }

        public List<ObjectClassFilter> ObjectClassFilterSet { get; set; } = new List<ObjectClassFilter>();

        public bool UseScenario { get; set; }

        public bool OnlyOneScenario { get; set; }

        public Scenario Scenario { get; set; }
    }
}
