/*
 * Holds, for each priority, its own FIFO queue, all under one lock.
 */
using System.Collections.Generic;

namespace Telvonex.RadarTracker.Tracking
{
    /// <summary>
    ///     Thread-safe queue that hands out the lowest priority value first, in arrival order within one priority.
    /// </summary>
    public class PriorityQueue<TPriority, TValue>
    {
        /// <summary>
        /// The sorted keys put the lowest priority first. A priority whose queue empties is
        /// removed, so no empty queue is kept.
        /// </summary>
        private readonly SortedDictionary<TPriority, Queue<TValue>> queues = new SortedDictionary<TPriority, Queue<TValue>>();
        private readonly object syncRoot = new object();

        public bool Any()
        {
            lock (syncRoot)
            {
                // An entry exists only while its queue holds a value, so a count above zero means
                // Dequeue will succeed.
                return queues.Count > 0;
            }
        }

        public void Enqueue(TPriority priority, TValue value)
        {
            lock (syncRoot)
            {
                if (!queues.TryGetValue(priority, out var queue))
                {
                    queue = new Queue<TValue>();
                    queues.Add(priority, queue);
                }

                queue.Enqueue(value);
            }
        }

        public TValue Dequeue()
        {
            lock (syncRoot)
            {
                // The first entry has the smallest key. After Enqueue(2, a), Enqueue(1, b) and
                // Enqueue(1, c), values come out as b, c, a.
                using (var first = queues.GetEnumerator())
                {
                    if (!first.MoveNext())
                    {
                        throw new System.InvalidOperationException("The queue is empty.");
                    }

                    var value = first.Current.Value.Dequeue();
                    if (first.Current.Value.Count == 0)
                    {
                        // Dropping the emptied queue keeps Any accurate and keeps the next Dequeue
                        // off an empty queue.
                        queues.Remove(first.Current.Key);
                    }

                    return value;
                }
            }
        }
    }
}
