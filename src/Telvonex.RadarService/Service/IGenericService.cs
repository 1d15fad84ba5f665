/*
 * Service lifecycle: start under a cancellation token, then stop.
 */
using System.Threading;

namespace Telvonex.RadarService.Service
{
    public interface IGenericService
    {
        void Start(CancellationToken ct);
    
        void Stop();
    }
}
