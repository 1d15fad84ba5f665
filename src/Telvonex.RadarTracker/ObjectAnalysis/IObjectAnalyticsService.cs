/*
 * Converts a radar frame's objects to map objects, either on a native map or on a custom map
 * placed by a radar unit, with scenarios and filter areas applied. It also updates a camera's
 * tracking from those objects, the PTZ state and the already tracked ids, and returns ids.
 */
using System.Collections.Generic;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat.Analytics;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Radar.Analytics;
using Telvonex.RadarTracker.Tracking;

namespace Telvonex.RadarTracker.ObjectAnalysis
{
    public interface IObjectAnalyticsService
    {
        IEnumerable<AnalyticsObject> GetAnalyticsObjectsToNativeMap(FrameData frameData, Map map, IList<Scenario> scenarios, IList<FilterArea> filterAreas);

        IEnumerable<AnalyticsObject> GetAnalyticsObjectsToCustomMap(FrameData frameData, TrackerUnit radar, Map map, IList<Scenario> scenarios, IList<FilterArea> filterAreas);

        IEnumerable<int> UpdateTrackingCamera(Map map, List<AnalyticsObject> analyticsObjects, PtzCamera camera, PtzState ptzState,
            List<int> alreadyTrackedObjects, TrackingParameters parameters, double maxFieldAngle);
    }
}
