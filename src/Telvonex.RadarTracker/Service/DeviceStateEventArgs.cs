/*
 * Event data that builds a new DeviceState from the given id and status.
 */
using System;

namespace Telvonex.RadarTracker.Service
{
    public class DeviceStateEventArgs : EventArgs
    {
        public DeviceStateEventArgs(string id, DeviceStatus status)
        {
            DeviceState = new DeviceState(id, status);
        }

        public DeviceState DeviceState { get; }
    }
}
