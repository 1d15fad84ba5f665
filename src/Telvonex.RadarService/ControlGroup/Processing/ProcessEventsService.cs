/*
 * Buffers events in a priority queue: producers add each event with an integer priority, and a
 * consumer drains them lazily through GetEventData.
 */
using System.Collections.Generic;
using System.Threading;
using Telvonex.RadarTracker.Tracking;

namespace Telvonex.RadarService.ControlGroup.Processing
{
    internal sealed class ProcessEventsService<TEventData> : IProcessEventsService<TEventData>
    {
        public IEnumerable<TEventData> GetEventData(CancellationToken ct)
        {
            // Each step dequeues one item, dropping nulls; stopping on cancellation or an early
            // break leaves the rest queued.
            while (priorityQueue.Any() && !ct.IsCancellationRequested)
            {
                var eventData = priorityQueue.Dequeue();
                if (eventData != null)
                {
                    yield return eventData;
                }
            }
        }

        public void AddEventWithPriority(int priority, TEventData eventData)
        {
            priorityQueue.Enqueue(priority, eventData);
        }

        private readonly PriorityQueue<int, TEventData> priorityQueue = new PriorityQueue<int, TEventData>();
    }
}
