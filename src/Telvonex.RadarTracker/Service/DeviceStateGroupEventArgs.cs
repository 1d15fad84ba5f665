/*
 * Event data that ties an existing DeviceState to the Guid of the group it belongs to.
 */
using System;

namespace Telvonex.RadarTracker.Service
{
    public class DeviceStateGroupEventArgs : EventArgs
    {
        public DeviceStateGroupEventArgs(Guid groupId, DeviceState deviceState)
        {
            GroupId = groupId;
            DeviceState = deviceState;
        }

        public Guid GroupId { get; }

        public DeviceState DeviceState { get; }
    }
}
