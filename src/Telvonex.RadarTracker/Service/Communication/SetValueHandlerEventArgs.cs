using System;

namespace Telvonex.RadarTracker.Service.Communication
{
    public class SetValueHandlerEventArgs : EventArgs
    {
        public SetValueHandlerEventArgs(string id, object value)
        {
            Id = id;
            Value = value;
        }

        public string Id { get; }

        public object Value { get; }
    }
}
