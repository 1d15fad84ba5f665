using System;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.RadarTracker.Ptz;

namespace Telvonex.RadarTracker.Tracking
{
    public class TrackerUnitService : ITrackerUnitService
    {
        public Uri GetPtzStatusUrl(TrackerUnit trackerUnit) { throw new System.NotImplementedException(); }

        public Uri GetPtzControlUrl(TrackerUnit trackerUnit) { throw new System.NotImplementedException(); }

        public Uri GetAnalyticsUrl(TrackerUnit trackerUnit, bool includeEvents, string eventTopicFilter) { throw new System.NotImplementedException(); }

        public Task<PtzInfo> GetPtzInfoAsync(TrackerUnit trackerUnit, CancellationToken ct) { throw new System.NotImplementedException(); }
    }
}
