/*
 * Status snapshot of one control group: its status, device states and property states.
 * ServiceCommunication stores it per ControlGroupId and serves it to clients.
 */
using System;
using System.Collections.Generic;

namespace Telvonex.RadarTracker.Service
{
    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(Guid controlGroupId)
        {
            ControlGroupId = controlGroupId;
        }

        public Guid ControlGroupId { get; }

        /// <summary>
        /// Serialized to clients by enum name.
        /// </summary>
        public ControlGroupStatus ControlGroupStatus { get; set; }

        public bool StateHasChanged { get; set; }

        /// <summary>
        /// Lists are created here and cannot be replaced, only filled. GET status copies them with
        /// ToArray while they may still change.
        /// </summary>
        public List<DeviceState> DeviceStates { get; } = new List<DeviceState>();

        public List<PropertyStateEventArgs> PropertyStates { get; } = new List<PropertyStateEventArgs>();
    }
}
