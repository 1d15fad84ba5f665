/*
 * Keeps the state of each PTZ camera in the group, keyed by device serial number, plus the radar's
 * device state and a list of property states, and turns them into one group status on each
 * GetState call. Event handlers update single pieces (camera error, tracking or device state,
 * radar state, properties) and then call GetState, which maps every camera and the radar to a
 * DeviceState, gathers flags from them, picks a status by a fixed priority order and hands the
 * result to the communication provider. The camera map and the property list are read and written
 * under syncRoot. Reload swaps in a new configuration and reconciles the camera map with its
 * camera list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarService.Service;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;

namespace Telvonex.RadarService.ControlGroup
{
    using ControlGroup = Telvonex.RadarTracker.Configuration.ControlGroup;

    internal sealed class GroupStateService : IGroupStateService
    {
        /// <summary>
        /// Keys are camera serial numbers; ReloadPtzState keeps them equal to the configured
        /// CameraList, and updates for any other key are ignored.
        /// </summary>
        private readonly IDictionary<string, PtzCameraState> ptzCamerasDeviceState;
        /// <summary>
        /// UpdatePropertyState keeps at most one entry per Id and GroupId pair; the whole list is
        /// copied into every state report.
        /// </summary>
        private readonly List<PropertyStateEventArgs> propertyStateEventArgs;
        private readonly object syncRoot = new object();
        private ControlGroup controlGroup;
        private readonly Action<StateChangedEventArgs> communicationProvider;
        private DeviceState radarDeviceState;
        /// <summary>
        /// Last published status, kept between calls so most branches in GetState only set
        /// StateHasChanged when the status actually differs.
        /// </summary>
        private ControlGroupStatus controlGroupStatus;

        public GroupStateService(ControlGroup controlGroup, Action<StateChangedEventArgs> communicationProvider)
        {
            this.controlGroup = controlGroup;
            this.communicationProvider = communicationProvider;
            
            // The radar id comes from the first radar in the list, so an empty RadarList makes
            // First throw here; starting as ControlGroupStarting makes GetState report Starting
            // until UpdateRadarDeviceState replaces it.
            radarDeviceState = new DeviceState(controlGroup.RadarList.First().Device.SerialNumber, DeviceStatus.ControlGroupStarting);
            ptzCamerasDeviceState = new Dictionary<string, PtzCameraState>();
            propertyStateEventArgs = new List<PropertyStateEventArgs>();

            ReloadPtzState(controlGroup);
        }
        
        /// <summary>
        /// Only the configuration and camera map change; the radar state and property states
        /// survive a reload. ReloadPtzState takes syncRoot again, which is allowed because C# locks
        /// are reentrant on the same thread.
        /// </summary>
        public void Reload(ControlGroup updatedControlGroup)
        {
            lock (syncRoot)
            {
                controlGroup = updatedControlGroup;
                ReloadPtzState(controlGroup);
                Log.Info("Reload group state service");
            }
        }

        public void UpdatePtzCameraErrorState(PtzCamera ptzCamera, ErrorStateChangedEventArgs errorStateChangedEventArgs)
        {
            lock (syncRoot)
            {
                // A camera whose serial number is not in the map, such as one dropped by a reload,
                // is ignored.
                if (!ptzCamerasDeviceState.ContainsKey(ptzCamera.TrackerUnit.Device.SerialNumber))
                {
                    return;
                }

                // An authentication error changes the stored status to NotAuthorized, which
                // GetStateForPtzCameras counts as a group device error until a later
                // UpdatePtzCameraDeviceState overwrites it.
                if (errorStateChangedEventArgs.IsAuthenticationError)
                {
                    var deviceState = ptzCamerasDeviceState[ptzCamera.TrackerUnit.Device.SerialNumber].DeviceState;
                    deviceState.Status = DeviceStatus.NotAuthorized;
                    ptzCamerasDeviceState[ptzCamera.TrackerUnit.Device.SerialNumber].DeviceState = deviceState;
                }

                // Set whether or not the error was about authentication; while true, the camera is
                // reported as DeviceError.
                ptzCamerasDeviceState[ptzCamera.TrackerUnit.Device.SerialNumber].ErrorState =
                    errorStateChangedEventArgs.IsInErrorState;
            }
        }

        public void UpdatePtzCameraTrackingState(PtzCamera ptzCamera, bool trackingState)
        {
            lock (syncRoot)
            {
                if (!ptzCamerasDeviceState.ContainsKey(ptzCamera.TrackerUnit.Device.SerialNumber))
                {
                    return;
                }

                // Any camera with this set to true makes GetState see the group as tracking.
                ptzCamerasDeviceState[ptzCamera.TrackerUnit.Device.SerialNumber].TrackingState = trackingState;
            }
        }

        public void UpdatePtzCameraDeviceState(DeviceState ptzCameraDeviceState)
        {
            lock (syncRoot)
            {
                // The DeviceState Id must be the camera serial number for the update to land.
                if (!ptzCamerasDeviceState.ContainsKey(ptzCameraDeviceState.Id))
                {
                    return;
                }

                ptzCamerasDeviceState[ptzCameraDeviceState.Id].DeviceState =
                    new DeviceState(ptzCameraDeviceState.Id, ptzCameraDeviceState.Status);
            }
        }
        
        public void UpdateRadarDeviceState(DeviceState state)
        {
            // Replaces the Id as well as the status, so later reports carry whatever Id the caller
            // passed.
            radarDeviceState = new DeviceState(state.Id, state.Status);
        }

        public void UpdatePropertyState(PropertyStateEventArgs propertyStateEvent)
        {
            lock (syncRoot)
            {
                // Entries are matched on Id and GroupId together. Delete removes the first match;
                // Update replaces only an existing entry and moves it to the end of the list, so
                // an Update for an unknown entry is dropped; New and any other type add only when
                // no match exists, so a repeated New never overwrites.
                switch (propertyStateEvent.Type)
                {
                    case PropertyStateType.Delete:
                        PropertyStateEventArgs propertyArgs = 
                            propertyStateEventArgs.Find(s => s.Id == propertyStateEvent.Id && s.GroupId == propertyStateEvent.GroupId);
                        if (propertyArgs != null)
                        {
                            propertyStateEventArgs.Remove(propertyArgs);
                        }

                        break;
                    case PropertyStateType.Update:
                        PropertyStateEventArgs propertyToUpdateArgs = 
                            propertyStateEventArgs.Find(s => s.Id == propertyStateEvent.Id && s.GroupId == propertyStateEvent.GroupId);
                        if (propertyToUpdateArgs != null)
                        {
                            propertyStateEventArgs.Remove(propertyToUpdateArgs);
                            propertyStateEventArgs.Add(propertyStateEvent);
                        }

                        break;
                    case PropertyStateType.New:
                    default:
                        if (!propertyStateEventArgs.Exists(s => s.Id == propertyStateEvent.Id && s.GroupId == propertyStateEvent.GroupId))
                        {
                            propertyStateEventArgs.Add(propertyStateEvent);
                        }

                        break;
                }
            }
        }

        public TPropertyData GetPropertyState<TPropertyData>(string propertyId) where TPropertyData : class
        {
            lock (syncRoot)
            {
                // Unlike UpdatePropertyState, this matches on Id alone, ignoring case and GroupId,
                // and takes the first match; the value is cast with as, so a missing entry or one
                // of another type gives null.
                return propertyStateEventArgs.Find(p =>
                    string.Equals(p.Id, propertyId, StringComparison.OrdinalIgnoreCase))?.Value as TPropertyData;
            }
        }
        
        /// <summary>
        /// Returns nothing; the computed state is published through the communication provider. A
        /// null groupIsOffSchedule means the schedule is not yet known and, with a resumed radar,
        /// counts as starting.
        /// </summary>
        public void GetState(bool groupHasError, bool groupIsStopping, bool? groupIsOffSchedule)
        {
            var groupStarting = false;
            var groupOffSchedule = false;
            var groupDeviceError = false;
            var groupTracking = false;
            var groupActive = false;
            var notConfigured = false;

            var stateArgs = new StateChangedEventArgs(controlGroup.Id)
            {
                ControlGroupStatus = controlGroupStatus == ControlGroupStatus.Stopped
                    ? ControlGroupStatus.Starting
                    : controlGroupStatus
            };

            lock (syncRoot)
            {
                // Cameras are read under the lock because the event handlers change the map; the
                // flags are accumulated through ref parameters.
                GetStateForPtzCameras(ref stateArgs, ref groupIsStopping, ref groupDeviceError, ref groupTracking, ref groupActive);
            }

            // The radar is evaluated after the cameras, so its DeviceState is always the last
            // entry in DeviceStates.
            GetStateForRadar(ref stateArgs, ref groupIsStopping, ref groupDeviceError, ref notConfigured, ref groupStarting, ref groupIsOffSchedule, ref groupOffSchedule, ref groupActive);

            // The first matching branch wins, in this order: explicit error, stopping, starting,
            // off schedule, device error, not configured, idle, tracking, fallback idle. Example:
            // a camera is tracking but the radar reports DeviceError, so groupDeviceError wins and
            // the status becomes Error. The stopping branch flags a change even when the status is
            // already Stopped.
            if (groupHasError && controlGroupStatus != ControlGroupStatus.Error)
            {
                controlGroupStatus = ControlGroupStatus.Error;
                stateArgs.StateHasChanged = true;
            }
            else if (groupIsStopping)
            {
                controlGroupStatus = ControlGroupStatus.Stopped;
                stateArgs.StateHasChanged = true;
            }
            else if (groupStarting && controlGroupStatus != ControlGroupStatus.Starting)
            {
                controlGroupStatus = ControlGroupStatus.Starting;
                stateArgs.StateHasChanged = true;
            }
            else if (groupOffSchedule && controlGroupStatus != ControlGroupStatus.OffSchedule)
            {
                controlGroupStatus = ControlGroupStatus.OffSchedule;
                stateArgs.StateHasChanged = true;
            }
            else if (groupDeviceError && controlGroupStatus != ControlGroupStatus.Error)
            {
                controlGroupStatus = ControlGroupStatus.Error;
                stateArgs.StateHasChanged = true;
            } 
            else if (notConfigured && controlGroupStatus != ControlGroupStatus.NotConfigured)
            {
                controlGroupStatus = ControlGroupStatus.NotConfigured;
                stateArgs.StateHasChanged = true;
            }
            else if (!groupDeviceError && !groupActive && !groupTracking && controlGroupStatus != ControlGroupStatus.Idle)
            {
                controlGroupStatus = ControlGroupStatus.Idle;
                stateArgs.StateHasChanged = true;
            }
            else if (groupTracking)
            {
                if (!groupDeviceError && !notConfigured && controlGroupStatus != ControlGroupStatus.Tracking)
                {
                    controlGroupStatus = ControlGroupStatus.Tracking;
                    stateArgs.StateHasChanged = true;
                }
            }
            else if (!groupDeviceError && !notConfigured)
            {
                controlGroupStatus = ControlGroupStatus.Idle;
                stateArgs.StateHasChanged = true;
            }

            lock (syncRoot)
            {
                if (propertyStateEventArgs.Count != 0)
                {
                    // Every report carries all property states, not only the changed ones.
                    stateArgs.PropertyStates.AddRange(propertyStateEventArgs);
                }
            }

            stateArgs.ControlGroupStatus = controlGroupStatus;

            // Called on every GetState call; receivers use StateHasChanged to tell a real
            // transition from a repeat.
            communicationProvider.Invoke(stateArgs);
        }

        /// <summary>
        /// For each camera, the first of maintenance, not PTZ capable, group stopping or not
        /// enabled fixes its reported status and skips it for the group flags; maintenance and
        /// missing PTZ support are checked first, so they still show while the group is stopping.
        /// </summary>
        private void GetStateForPtzCameras(
            ref StateChangedEventArgs stateArgs, 
            ref bool groupIsStopping, 
            ref bool groupDeviceError, 
            ref bool groupTracking, 
            ref bool groupActive)
        {
            foreach (PtzCameraState item in ptzCamerasDeviceState.Values)
            {
                if (item.PtzCamera.TrackerUnit.IsMaintenance)
                {
                    stateArgs.DeviceStates.Add(new DeviceState(item.PtzCamera.TrackerUnit.Device.SerialNumber,
                        DeviceStatus.InMaintenance));
                    continue;
                }

                if (!item.PtzCamera.TrackerUnit.IsPtzSupported)
                {
                    stateArgs.DeviceStates.Add(new DeviceState(item.PtzCamera.TrackerUnit.Device.SerialNumber,
                        DeviceStatus.DeviceNotPtzCapable));

                    continue;
                }

                if (groupIsStopping)
                {
                    stateArgs.DeviceStates.Add(
                        new DeviceState(item.PtzCamera.TrackerUnit.Device.SerialNumber, DeviceStatus.ControlGroupStopping));
                    continue;
                }

                if (!item.PtzCamera.TrackerUnit.Enabled)
                {
                    stateArgs.DeviceStates.Add(
                        new DeviceState(item.PtzCamera.TrackerUnit.Device.SerialNumber, DeviceStatus.DeviceNotEnabled));
                    continue;
                }

                DeviceState mapDeviceState = item.DeviceState;
                switch (mapDeviceState.Status)
                {
                    // Unavailable, unauthorized and error statuses mark a group device error; a
                    // resumed camera marks the group active.
                    case DeviceStatus.DeviceNotAvailable:
                    case DeviceStatus.NotAuthorized:
                    case DeviceStatus.DeviceError:
                        groupDeviceError = true;
                        break;
                    case DeviceStatus.ControlGroupResume:
                        groupActive = true;
                        break;
                }

                // change state if ptz tracking has error state
                if (item.ErrorState)
                {
                    // Only the reported status becomes DeviceError; the stored DeviceState is left
                    // as it was.
                    mapDeviceState = new DeviceState(item.PtzCamera.TrackerUnit.Device.SerialNumber, DeviceStatus.DeviceError);
                    if (!groupDeviceError)
                    {
                        groupDeviceError = item.ErrorState;
                    }
                }

                // Once any camera is tracking the flag stays true for the rest of the loop.
                if (!groupTracking)
                {
                    // change the group status if any of cameras are tracking
                    groupTracking = item.TrackingState;
                }

                stateArgs.DeviceStates.Add(mapDeviceState);
            }
        }

        /// <summary>
        /// The reported radar status is ControlGroupStopping while stopping, but the flags below
        /// are still derived from the stored status. Example: a resumed radar with schedule unknown
        /// sets groupStarting, with off schedule true sets groupOffSchedule, and with false sets
        /// groupActive.
        /// </summary>
        private void GetStateForRadar(
            ref StateChangedEventArgs stateArgs, 
            ref bool groupIsStopping, 
            ref bool groupDeviceError, 
            ref bool notConfigured, 
            ref bool groupStarting, ref bool? groupIsOffSchedule, 
            ref bool groupOffSchedule, ref bool groupActive)
        {
            if (groupIsStopping)
            {
                stateArgs.DeviceStates.Add(new DeviceState(radarDeviceState.Id, DeviceStatus.ControlGroupStopping));
            }
            else
            {
                stateArgs.DeviceStates.Add(new DeviceState(radarDeviceState.Id, radarDeviceState.Status));
            }

            switch (radarDeviceState.Status)
            {
                case DeviceStatus.DeviceNotAvailable:
                case DeviceStatus.NotAuthorized:
                case DeviceStatus.DeviceError:
                    groupDeviceError = true;
                    break;
                case DeviceStatus.DeviceNotConfigured:
                    notConfigured = true;
                    break;
                case DeviceStatus.ControlGroupResume:
                    if (!groupIsOffSchedule.HasValue)
                    {
                        groupStarting = true;
                    }
                    else if (groupIsOffSchedule.Value)
                    {
                        groupOffSchedule = true;
                    }
                    else
                    {
                        groupActive = true;
                    }

                    break;
                // Not enabled and maintenance set no flag, so with nothing else active GetState
                // falls through to Idle.
                case DeviceStatus.DeviceNotEnabled:
                    break;
                case DeviceStatus.InMaintenance:
                    break;
                case DeviceStatus.ControlGroupStarting:
                    groupStarting = true;
                    break;
            }
        }

        private void ReloadPtzState(ControlGroup currentControlGroup)
        {
            lock (syncRoot)
            {
                // The keys are copied with ToList before removal because a dictionary cannot be
                // changed while it is being enumerated.
                foreach (var removedSerialNumber in ptzCamerasDeviceState.Keys.Except(currentControlGroup.CameraList.Select(c => c.Device.SerialNumber)).ToList())
                {
                    ptzCamerasDeviceState.Remove(removedSerialNumber);
                }

                // Known cameras keep their error, tracking and device state but get a new
                // PtzCamera wrapping the updated unit, so maintenance, enabled and PTZ flags
                // follow the new configuration. A serial number listed twice ends up with the last
                // unit.
                foreach (var ptzTrackerUnit in currentControlGroup.CameraList)
                {
                    if (ptzCamerasDeviceState.TryGetValue(ptzTrackerUnit.Device.SerialNumber, out PtzCameraState state))
                    {
                        ptzCamerasDeviceState[ptzTrackerUnit.Device.SerialNumber] =
                            new PtzCameraState(
                                state.ErrorState,
                                state.TrackingState,
                                new PtzCamera(ptzTrackerUnit),
                                state.DeviceState);
                    }
                    else
                    {
                        // New cameras start not tracking, without error and as
                        // ControlGroupStarting.
                        ptzCamerasDeviceState.Add(ptzTrackerUnit.Device.SerialNumber, new PtzCameraState(
                            false,
                            false,
                            new PtzCamera(ptzTrackerUnit),
                            new DeviceState(ptzTrackerUnit.Device.SerialNumber, DeviceStatus.ControlGroupStarting)));
                    }
                }
            }
        }
    }
}
