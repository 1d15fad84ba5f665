/*
 * A startable PTZ service for a control group. It raises events for device state, tracking state
 * changes, tracking errors and removed analytics objects. It can stop tracking, reload from an
 * updated control group under a cancellation token, and update tracking from analytics objects,
 * schedule state and radar alarm.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.ObjectAnalysis;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarService.Service;

namespace Telvonex.RadarService.ControlGroup
{
    public interface IGroupPtzService : IGenericService
    {
        event EventHandler<DeviceStateEventArgs> OnDeviceState; 
    
        event EventHandler<TrackingStateChangeEventArgs> OnPtzTrackingStateChanged;
    
        event EventHandler<ErrorStateChangedEventArgs> OnPtzTrackingErrorHappened;
    
        event EventHandler OnAnalyticsObjectRemoved;
    
        void StopTracking();
    
        void Reload(Telvonex.RadarTracker.Configuration.ControlGroup updatedControlGroup, CancellationToken ct);
    
        void UpdateTrackingStateWithAnalyticsData(IEnumerable<AnalyticsObject> analyticsObjects, bool? isOffSchedule, bool isRadarAlarmHigh);
    }
}
