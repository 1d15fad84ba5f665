/*
 * Tracks one group's lease on a shared device and a one-shot ownership timer. The constructor
 * starts the lease, and ExtendLeaseTime pushes it forward from now. HasLeaseTimeExpired reports
 * whether the lease has lapsed. ActivateDeviceOwnershipTimer runs the callback once after
 * timeToOwnDevice, and Dispose stops it. All state is guarded by syncRoot.
 */
using System;
using System.Threading;

namespace Telvonex.RadarTracker.Tracking
{
    /// <summary>
    ///     A group's lease on a shared device, and the timer that hands the device to a stronger group.
    /// </summary>
    public class GroupDeviceState : IDisposable
    {
        private readonly TimeSpan timeToOwnDevice;
        private readonly TimeSpan timeToExtendLease;
        private readonly object syncRoot = new object();
        /// <summary>
        /// UTC time of expiry; it is read and written only under syncRoot.
        /// </summary>
        private DateTime leaseExpires;
        private Timer ownershipTimer;

        public GroupDeviceState(Guid groupId, TimeSpan timeToOwnDevice, TimeSpan timeToExtendLease, int groupPriority)
        {
            GroupId = groupId;
            GroupPriority = groupPriority;
            this.timeToOwnDevice = timeToOwnDevice;
            this.timeToExtendLease = timeToExtendLease;
            // The lease runs from creation, so a new state is not expired until timeToExtendLease
            // has passed.
            ExtendLeaseTime();
        }

        public Guid GroupId { get; }

        public int GroupPriority { get; }

        public bool HasLeaseTimeExpired
        {
            get
            {
                lock (syncRoot)
                {
                    // Strictly later: at exactly leaseExpires the lease still counts as held.
                    return DateTime.UtcNow > leaseExpires;
                }
            }
        }

        public void ExtendLeaseTime()
        {
            lock (syncRoot)
            {
                // Each call measures from now, so a lease extended after it lapsed becomes valid
                // again.
                leaseExpires = DateTime.UtcNow + timeToExtendLease;
            }
        }

        public void ActivateDeviceOwnershipTimer(Action onOwnershipTaken)
        {
            lock (syncRoot)
            {
                // The field is never reset, so once one timer has been created later calls do
                // nothing, even after it has fired.
                if (ownershipTimer != null)
                {
                    return;
                }

                // Fires once after timeToOwnDevice on a thread-pool thread; the infinite period
                // prevents repeats.
                ownershipTimer = new Timer(_ => onOwnershipTaken(), null, timeToOwnDevice, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                ownershipTimer?.Dispose();
            }
        }
    }
}
