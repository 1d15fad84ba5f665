/*
 * Event data describing a property change within a group: id, value, kind of change and group
 * Guid. GET status writes only the Id to clients.
 */
using System;

namespace Telvonex.RadarTracker.Service
{
    public class PropertyStateEventArgs : EventArgs
    {
        public PropertyStateEventArgs(string id, object value, PropertyStateType type, Guid groupId)
        {
            Id = id;
            Value = value;
            Type = type;
            GroupId = groupId;
        }

        public string Id { get; }

        public object Value { get; }

        public PropertyStateType Type { get; }

        public Guid GroupId { get; }
    }
}
