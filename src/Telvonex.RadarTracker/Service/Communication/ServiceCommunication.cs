using System;

namespace Telvonex.RadarTracker.Service.Communication
{
    public class ServiceCommunication : IServiceCommunication
    {
        public event EventHandler<GroupUpdateEventArgs> OnRefreshGroup;

        public event EventHandler OnRefreshStates;

        public event EventHandler<SetValueHandlerEventArgs> OnSetValue;

        public void RegisterListener() { throw new System.NotImplementedException(); }

        public void UnRegisterListener() { throw new System.NotImplementedException(); }

        public void SendStatusInfo(StateChangedEventArgs stateChangedEventArgs) { throw new System.NotImplementedException(); }

        public void SendTrackingData(TrackingDataEventArgs trackingDataEventArgs) { throw new System.NotImplementedException(); }
    }
}
