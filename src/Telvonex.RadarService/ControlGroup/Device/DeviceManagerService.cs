/*
 * Decides which control group may track with a device, using a process-wide singleton with one
 * lease per serial number. A group wins when no entry exists or the current lease has expired, and
 * keeps the device by calling again with the same group and priority, which extends the lease. A
 * lower priority number from another group arms the holder's ownership timer, whose callback later
 * swaps in the challenger's state.
 */
using System;
using System.Collections.Concurrent;
using Telvonex.RadarTracker.Tracking;

namespace Telvonex.RadarService.ControlGroup.Device
{
    internal sealed class DeviceManagerService
    {
        private readonly ConcurrentDictionary<string, GroupDeviceState> deviceAndGroupState =
            new ConcurrentDictionary<string, GroupDeviceState>();

        private static readonly TimeSpan TimeSpanToOwnDevice = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan TimeSpanToExtendLeaseOnDevice = TimeSpan.FromSeconds(3);

        private static readonly Lazy<DeviceManagerService> LazyInstance =
            new Lazy<DeviceManagerService>(() => { return new DeviceManagerService(); });

        public static DeviceManagerService Instance
        {
            get { return LazyInstance.Value; }
        }

        /// <summary>
        /// Example: group A with priority 2 holds serial X. Group B calls with priority 1, which
        /// arms the timer and returns false. Once the callback runs, B's calls with priority 1
        /// extend the lease and return true. Equal priority from another group, or any higher
        /// number, returns false. TryAdd and TryUpdate fail when another thread changed the entry
        /// first, so only one racing caller wins.
        /// </summary>
        public bool IsCameraAvailableForTracking(int groupPriority, string serialNumber, Guid groupId)
        {
            if (!deviceAndGroupState.TryGetValue(serialNumber, out var state))
            {
                return deviceAndGroupState.TryAdd(serialNumber, new GroupDeviceState(groupId, TimeSpanToOwnDevice, TimeSpanToExtendLeaseOnDevice, groupPriority));
            }

            if (state.HasLeaseTimeExpired)
            {
                return deviceAndGroupState.TryUpdate(serialNumber, new GroupDeviceState(groupId, TimeSpanToOwnDevice, TimeSpanToExtendLeaseOnDevice, groupPriority), state);
            }

            if (groupPriority < state.GroupPriority)
            {
                state.ActivateDeviceOwnershipTimer(() =>
                {
                    deviceAndGroupState.TryRemove(serialNumber, out _);
                    deviceAndGroupState.TryAdd(serialNumber, new GroupDeviceState(groupId, TimeSpanToOwnDevice, TimeSpanToExtendLeaseOnDevice, groupPriority));
                });

                return false;
            }

            if (groupPriority == state.GroupPriority && groupId == state.GroupId)
            {
                state.ExtendLeaseTime();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Disposes every stored state; the entries stay in the dictionary.
        /// </summary>
        public void Dispose()
        {
            foreach (var state in deviceAndGroupState.Values)
            {
                state.Dispose();
            }
        }
    }
}
