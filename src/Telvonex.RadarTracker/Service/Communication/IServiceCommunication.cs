/*
 * Contract between a control group and the client interface: events raised by client requests, and
 * methods that publish the group's latest status and tracking data.
 */
using System;

namespace Telvonex.RadarTracker.Service.Communication
{
    public interface IServiceCommunication
    {
        event EventHandler<GroupUpdateEventArgs> OnRefreshGroup;

        event EventHandler OnRefreshStates;

        event EventHandler<SetValueHandlerEventArgs> OnSetValue;

        /// <summary>
        /// Joins this instance to the set of listeners that receive each client request.
        /// </summary>
        void RegisterListener();

        void UnRegisterListener();

        void SendStatusInfo(StateChangedEventArgs stateChangedEventArgs);

        void SendTrackingData(TrackingDataEventArgs trackingDataEventArgs);
    }
}
