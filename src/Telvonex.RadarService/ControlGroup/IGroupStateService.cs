/*
 * Gathers a control group's state from PTZ camera error, tracking and device updates, radar device
 * updates and property changes. Property values are read back by id as a requested reference type.
 * GetState takes the group's error, stopping and optional off-schedule flags and returns nothing.
 */
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Service;

namespace Telvonex.RadarService.ControlGroup
{
    interface IGroupStateService
    {
        void Reload(Telvonex.RadarTracker.Configuration.ControlGroup updatedControlGroup);

        void UpdatePtzCameraErrorState(PtzCamera ptzCamera, ErrorStateChangedEventArgs errorStateChangedEventArgs);

        void UpdatePtzCameraTrackingState(PtzCamera ptzCamera, bool trackingState);

        void UpdatePtzCameraDeviceState(DeviceState ptzCameraDeviceState);

        void UpdateRadarDeviceState(DeviceState radarDeviceState);

        void UpdatePropertyState(PropertyStateEventArgs propertyStateEvent);

        TPropertyData GetPropertyState<TPropertyData>(string propertyId) where TPropertyData : class;

        void GetState(bool groupHasError, bool groupIsStopping, bool? groupIsOffSchedule);
    }
}
