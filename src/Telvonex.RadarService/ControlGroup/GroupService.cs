using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarService.Communication;
using Telvonex.RadarService.Radar;
using Telvonex.RadarService.Service;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat;
using Telvonex.RadarTracker.MetadataFormat.Analytics;
using Telvonex.RadarTracker.ObjectAnalysis;
using Telvonex.RadarTracker.Radar.Analytics;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Util;

namespace Telvonex.RadarService.ControlGroup
{
    using ControlGroup = Telvonex.RadarTracker.Configuration.ControlGroup;

    /// <summary>
    /// Owns one control group: passes radar metadata to analytics and PTZ tracking, applies runtime
    /// updates, and publishes group state through the state service after changes.
    /// </summary>
    internal sealed class GroupService : IGroupService
    {
        private readonly IRadarEventService radarEventService;
        private readonly IRadarAnalyticsDataService radarAnalyticsService;
        private readonly IGroupPtzService groupPtzService;
        private readonly IGroupStateService groupStateService;

        private ControlGroup controlGroup;

        /// <summary>
        /// Property id whose stored value supplies the filter areas for analytics; GetPropertyState
        /// matches it ignoring case.
        /// </summary>
        private const string FilterAreaKey = "FilterAreas";
        
        /// <summary>
        /// Flag to indicate if the Group is Running
        /// </summary>
        private bool groupRunning;

        /// <summary>
        /// Flag to indicate if the Group is Stopping
        /// </summary>
        private bool groupStopping;

        /// <summary>
        /// Flag to indicate if a group has an error state
        /// </summary>
        private bool groupError;

        /// <summary>
        /// Flag to indicate if a group configuration is in maintenance state
        /// </summary>
        private bool groupMaintenance;

        /// <summary>
        /// Manual selected Target when in Telvonex Client
        /// </summary>
        private Target manualTarget;

        /// <summary>
        /// Used to start and stop a group.
        /// </summary>
        private CancellationTokenSource linkedStartAndStopCts;

        /// <summary>
        /// Initializes a new instance of Group Service passing the group configuration.
        /// The initialization is done from a configuration settings.
        /// </summary>
        /// <param name="controlGroup">Contains information about Radar and Ptz cameras for a group.</param>
        /// <param name="deviceStateCommunicationProvider">Callback used to communicate the state of all radars and ptz cameras of the group.</param>
        /// <param name="trackingDataCommunicationProvider">Callback used to get the tracking data for each running tracking iteration.</param>
        public GroupService(ControlGroup controlGroup, Action<StateChangedEventArgs> deviceStateCommunicationProvider,
            Action<TrackingDataEventArgs> trackingDataCommunicationProvider)
        {
            this.controlGroup = controlGroup;

            // The same analysis instance is handed to both the analytics service and the PTZ
            // service.
            var objectAnalysisService = new ObjectAnalyticsService();
            radarAnalyticsService = new RadarAnalyticsDataService(controlGroup, objectAnalysisService);
            radarEventService = new RadarEventService(controlGroup);
            groupPtzService = new GroupPtzService(controlGroup, objectAnalysisService, trackingDataCommunicationProvider);
            groupStateService = new GroupStateService(controlGroup, deviceStateCommunicationProvider);

            manualTarget = null;
        }

        public void Track(MetadataEventArgs metadataEventArgs)
        {
            // Metadata is dropped, not queued, while the running flag is unset, the radar is not
            // configured, or the group is in maintenance.
            if (!IsGroupReadyForTracking())
            {
                Log.Info($"Radar for Group {controlGroup.Name} is not configured or is in maintenance state");
                return;
            }

            switch (metadataEventArgs.MetaDataEventFormat.MessageType)
            {
                case MetadataMessageType.Analytics:
                    // If no property with this id was pushed, or its value is not an
                    // IList<FilterArea>, null is passed as the filter areas.
                    var analyticsObjects = radarAnalyticsService.HandleEvents(
                        metadataEventArgs.MetaDataEventFormat.Frame,
                        radarEventService.Scenarios,
                        groupStateService.GetPropertyState<IList<FilterArea>>(FilterAreaKey));

                    // A client-selected target is appended as an extra unclassified object, so PTZ
                    // tracking receives it with the radar detections; only a SetManualTarget
                    // update replaces it.
                    if (manualTarget != null)
                    {
                        analyticsObjects = analyticsObjects.Append(new AnalyticsObject(
                            manualTarget.Id, manualTarget.Location, ClassificationType.NotClassified));
                    }

                    // Schedule and alarm flags are read on every frame, so event messages handled
                    // earlier apply from the next analytics frame.
                    groupPtzService.UpdateTrackingStateWithAnalyticsData(
                        analyticsObjects, 
                        radarEventService.IsOffSchedule, 
                        radarEventService.IsRadarAlarmHigh);
                    break;
                case MetadataMessageType.Event:
                    radarEventService.HandleEvents(metadataEventArgs.MetaDataEventFormat.EventMessage);
                    // Event messages can change the schedule state, so group state is recomputed
                    // and published after each one.
                    groupStateService.GetState(groupError, groupStopping, radarEventService.IsOffSchedule);
                    break;
                case MetadataMessageType.NotClassified:
                    break;
                default:
                    // Unknown message types throw; NotClassified is the only type skipped without
                    // effect.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void Reload(GroupUpdateData groupUpdateData)
        {
            // Tracking sees a stopped group while the update is applied.
            groupRunning = false;
            groupStopping = true;

            switch (groupUpdateData.GroupUpdateType)
            {
                case GroupUpdateTypes.DeviceState:
                    if (groupUpdateData.TryConvertData(out DeviceState deviceState))
                    {
                        groupStateService.UpdateRadarDeviceState(deviceState);
                    }
                    break;
                case GroupUpdateTypes.SetManualTarget:
                    // The out argument writes straight into the field, so the manual target takes
                    // whatever value the conversion assigns, even when it fails.
                    groupUpdateData.TryConvertData(out manualTarget);
                    break;
                case GroupUpdateTypes.UpdatePropertyState:
                    if (groupUpdateData.TryConvertData(out PropertyStateEventArgs propertyState))
                    {
                        groupStateService.UpdatePropertyState(propertyState);
                    }
                    break;
                case GroupUpdateTypes.UpdateConfiguration:
                    if (groupUpdateData.TryConvertData(out ControlGroup group))
                    {
                        // Every sub-service gets the new configuration; the PTZ service gets the
                        // current start token, or CancellationToken.None when the group has not
                        // been started.
                        controlGroup = group;
                        groupStateService.Reload(group);
                        groupPtzService.Reload(group, linkedStartAndStopCts?.Token ?? CancellationToken.None);
                        radarEventService.UpdateConfiguration(group);
                        radarAnalyticsService.UpdateConfiguration(group);
                    }
                    break;
                case GroupUpdateTypes.RefreshState:
                    break;
                default:
                    // An unknown update type throws with the group left not running and stopping.
                    throw new ArgumentOutOfRangeException();
            }

            // Every handled update, RefreshState included, marks the group running again and
            // publishes state.
            groupRunning = true;
            groupStopping = false;
            
            groupStateService.GetState(groupError, groupStopping, radarEventService.IsOffSchedule);
        }

        /// <summary>
        /// Starts the group with the needed services
        /// </summary>
        public void Start(CancellationToken ct)
        {
            try
            {
                // A linked source lets Stop cancel the group's own work without cancelling the
                // caller's token.
                linkedStartAndStopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

                // PTZ start runs before the handlers are attached, so events raised during start
                // are not forwarded.
                groupPtzService.Start(linkedStartAndStopCts.Token);
                groupPtzService.OnDeviceState += OnDeviceStateChanged;
                groupPtzService.OnPtzTrackingStateChanged += OnPtzCameraTrackingStateChanged;
                groupPtzService.OnPtzTrackingErrorHappened += OnPtzCameraErrorStateChanged;

                // Reached only when PTZ start returned without throwing; on failure the running
                // flag keeps its previous value.
                groupError = false;
                groupStopping = false;
                groupRunning = true;

                TrackerFactory.Instance.TrackEvent("Started Group " + controlGroup.Name);
                Log.Info("Started Group " + controlGroup.Name);
            }
            catch (Exception e)
            {
                // The error is recorded here but not published; the next GetState call reports it.
                groupError = true;
                switch (e)
                {
                    case TimeoutException _:
                        Log.Error("Timeout in Group Task");
                        break;
                    default:
                        TrackerFactory.Instance.TrackError("Group Service Start Failed", e);
                        break;
                }
            }
        }

        /// <summary>
        /// Puts group cameras into maintenance mode
        /// </summary>
        public void SetInMaintenanceModeOrNot(bool setInMaintenance)
        {
            // Only entering maintenance stops tracking; leaving it just clears the flag, and
            // tracking resumes with the next analytics frame.
            if (setInMaintenance)
            {
                groupPtzService.StopTracking();
            }
            
            Log.Info("The group " + controlGroup.Name +
                            " is in maintenance mode: " + (setInMaintenance ? "YES" : "No"));

            groupMaintenance = setInMaintenance;
        }
        
        /// <summary>
        /// Stops a group task
        /// </summary>
        public void Stop()
        {
            // The group token is cancelled before the PTZ service is stopped, so running PTZ work
            // sees the cancellation first.
            CancellationTokenHandler.CancelRequest(
                ref linkedStartAndStopCts);

            if (groupPtzService != null)
            {
                groupPtzService.Stop();
                groupPtzService.OnDeviceState -= OnDeviceStateChanged;
                groupPtzService.OnPtzTrackingStateChanged -= OnPtzCameraTrackingStateChanged;
                groupPtzService.OnPtzTrackingErrorHappened -= OnPtzCameraErrorStateChanged;
            }

            groupRunning = false;
            groupStopping = true;

            // Cleared so a later configuration reload passes CancellationToken.None to the PTZ
            // service.
            linkedStartAndStopCts = null;
            Log.Info("Stopped group with name " + controlGroup.Name);
            TrackerFactory.Instance.TrackEvent("Stopped group with name " + controlGroup.Name);
        }
        
        /// <summary>
        /// Called when the device(ptz) is changed
        /// </summary>
        /// <param name="sender">The event owner</param>
        /// <param name="e">Contains information about the ptz camera</param>
        private void OnDeviceStateChanged(object sender, DeviceStateEventArgs e)
        {
            groupStateService.UpdatePtzCameraDeviceState(e.DeviceState);
            groupStateService.GetState(groupError, groupStopping, radarEventService.IsOffSchedule);
        }

        /// <summary>
        /// Called when the camera changes Tracking state
        /// </summary>
        /// <param name="sender">The event owner</param>
        /// <param name="e">Contains information about the camera tracking state</param>
        private void OnPtzCameraTrackingStateChanged(object sender, TrackingStateChangeEventArgs e)
        {
            groupStateService.UpdatePtzCameraTrackingState(e.PtzCamera, e.IsTracking);
            groupStateService.GetState(groupError, groupStopping, radarEventService.IsOffSchedule);
        }

        /// <summary>
        /// Called when the camera changes Error state
        /// </summary>
        /// <param name="sender">The event owner</param>
        /// <param name="e">Contains information about the camera error state</param>
        private void OnPtzCameraErrorStateChanged(object sender, ErrorStateChangedEventArgs e)
        {
            groupStateService.UpdatePtzCameraErrorState(e.PtzCamera, e);
            groupStateService.GetState(groupError, groupStopping, radarEventService.IsOffSchedule);
        }

        /// <summary>
        /// Verify if the group config applied is correct and if the group is not in maintenance mode.
        /// </summary>
        /// <returns>
        /// True if the group has loaded the config and is not in maintenance state.
        /// </returns>
        private bool IsGroupReadyForTracking()
        {
            if (!groupRunning)
            {
                return false;
            }

            // Checked against the current configuration on every frame, so a configuration reload
            // takes effect on the next frame.
            return controlGroup.VerifyRadarIsConfigured() && !groupMaintenance;
        }
    }
}
