using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.RadarTracker.Network;

namespace Telvonex.RadarTracker.Radar.Analytics
{
    public class RadarAnalyticsService : IRadarAnalyticsService
    {
        public Task<IList<FilterArea>> LoadFilterAreaListAsync(Device device, CancellationToken ct) { throw new System.NotImplementedException(); }
    }
}
