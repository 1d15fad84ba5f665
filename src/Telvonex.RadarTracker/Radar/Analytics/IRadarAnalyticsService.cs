/*
 * Contract for reading a radar device's filter-area polygons asynchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.RadarTracker.Network;

namespace Telvonex.RadarTracker.Radar.Analytics
{
    public interface IRadarAnalyticsService
    {
        Task<IList<FilterArea>> LoadFilterAreaListAsync(Device device, CancellationToken ct);
    }
}
