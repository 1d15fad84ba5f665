/*
 * Queues events with an integer priority and yields them back as a sequence under a cancellation
 * token.
 */
using System.Collections.Generic;
using System.Threading;
using Telvonex.RadarTracker.Service;

namespace Telvonex.RadarService.ControlGroup.Processing
{
    interface IProcessEventsService<TEventData>
    {
        void AddEventWithPriority(int priority, TEventData eventData);

        IEnumerable<TEventData> GetEventData(CancellationToken ct);
    }
}
