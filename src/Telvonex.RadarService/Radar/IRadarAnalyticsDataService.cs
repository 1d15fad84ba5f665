/*
 * Turns a radar frame into analytics objects using the given scenarios and filter areas, and takes
 * configuration from a control group.
 */
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat.Analytics;
using Telvonex.RadarTracker.ObjectAnalysis;
using Telvonex.RadarTracker.Radar.Analytics;
using System.Collections.Generic;

namespace Telvonex.RadarService.Radar
{
    interface IRadarAnalyticsDataService
    {
        IEnumerable<AnalyticsObject> HandleEvents(FrameData frameData, IList<Scenario> scenarios, IList<FilterArea> filterAreas);

        void UpdateConfiguration(Telvonex.RadarTracker.Configuration.ControlGroup controlGroup);
    }
}
