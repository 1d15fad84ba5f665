/*
 * Contract that builds a tracker unit's device URLs and reads its PTZ field-angle limits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.RadarTracker.Ptz;

namespace Telvonex.RadarTracker.Tracking
{
    public interface ITrackerUnitService
    {
        Uri GetPtzStatusUrl(TrackerUnit trackerUnit);

        Uri GetPtzControlUrl(TrackerUnit trackerUnit);

        Uri GetAnalyticsUrl(TrackerUnit trackerUnit, bool includeEvents, string eventTopicFilter);

        Task<PtzInfo> GetPtzInfoAsync(TrackerUnit trackerUnit, CancellationToken ct);
    }
}
