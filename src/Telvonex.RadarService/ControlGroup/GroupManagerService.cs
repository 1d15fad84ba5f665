/*
 * Runs one radar service and one group service for each configured control group that has a radar,
 * both keyed by the group's id. Start loads the settings from disk and builds and starts each
 * pair. It then launches a background loop that drains the shared radar event queue and hands each
 * event to its group's Track. Radar property and device state changes, and client requests, arrive
 * as events and become Reload calls on the matching group, mostly under syncRoot. Refresh requests
 * add, reload or delete groups by comparing freshly loaded settings with the running groups, and
 * Stop cancels the token and tears the groups down.
 */
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarService.ControlGroup.Device;
using Telvonex.RadarService.ControlGroup.Extensions;
using Telvonex.RadarService.ControlGroup.Processing;
using Telvonex.RadarService.Radar;
using Telvonex.RadarService.Communication;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Service.Communication;
using Telvonex.RadarTracker.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ControlGroupConfig = Telvonex.RadarTracker.Configuration.ControlGroup;

namespace Telvonex.RadarService.ControlGroup
{
    public class GroupManagerService : IGroupManagerService, IDisposable
    {
        /// <summary>
        /// Pause between two drains of the event queue; nothing in this class sets autoResetEvent,
        /// so each wait runs its full 10 ms.
        /// </summary>
        private const int TimeToSleepBetweenRadarEventsInMs = 10;

        /// <summary>
        /// Keys of the dictionary returned by GetMetrics.
        /// </summary>
        private const string MetricsRadarCount = "RadarCount";
        private const string MetricsCameraCount = "CameraCount";

        /// <summary>
        /// Read by the event loop thread while client callbacks add and remove groups, hence the
        /// concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IGroupService> serviceGroups;
        /// <summary>
        /// Built as a ConcurrentDictionary but used through IDictionary, so Add throws
        /// ArgumentException on an id that is already present.
        /// </summary>
        private readonly IDictionary<Guid, RadarService.Radar.IRadarService> serviceGroupRadar;

        private readonly Configuration.IConfigurationManager configurationManager;
        private readonly IServiceCommunication serviceCommunication;
        private readonly AutoResetEvent autoResetEvent;
        /// <summary>
        /// Handed to every radar service at creation and read by HandleRadarEvents.
        /// </summary>
        private readonly IProcessEventsService<MetadataEventArgs> processEventsService;
        /// <summary>
        /// Serializes the client and radar callbacks that call Reload on a group.
        /// </summary>
        private readonly object syncRoot;
        /// <summary>
        /// Replaced on each Start and cancelled on Stop; its token goes to the event loop, to every
        /// radar and group service and to the tasks started in OnRefreshGroup.
        /// </summary>
        private CancellationTokenSource cts;

        private bool disposedValue;

        public GroupManagerService(Configuration.IConfigurationManager configurationManager)
        {
            Log.Info("Service Control Group Manager starting...");
            this.configurationManager = configurationManager;
            processEventsService = new ProcessEventsService<MetadataEventArgs>();
            serviceGroups = new ConcurrentDictionary<Guid, IGroupService>();
            serviceGroupRadar = new ConcurrentDictionary<Guid, RadarService.Radar.IRadarService>();
            serviceCommunication = new ServiceCommunication();
            autoResetEvent = new AutoResetEvent(false);
            syncRoot = new object();
        }

        public void Start()
        {
            // A cancellation token is always renewed on a start
            // to avoid it already be cancel from previous run
            CancellationTokenHandler.RenewCancellationTokenSource(ref cts);

            Log.Info("Start of GroupManagerService");

            var config = configurationManager.LoadAndGetSettingsFromFilesystem();

            serviceCommunication.RegisterListener();

            // Groups without a radar get no services and are skipped here and in Stop.
            foreach (var controlGroup in config.ControlGroups.FindAll(s => s.VerifyControlGroupHasRadar()))
            {
                StartAndAddRadarServiceGroup(controlGroup, cts.Token);
            }

            // Passing the token to Task.Run also keeps the loop from starting if the token is
            // already cancelled.
            Task.Run(() => HandleRadarEvents(cts.Token), cts.Token);

            serviceCommunication.OnRefreshGroup += OnRefreshGroup;
            serviceCommunication.OnRefreshStates += OnRefreshStates;
            serviceCommunication.OnSetValue += OnSetValue;

            Log.Info("Started GroupManagerService");

            TrackerFactory.Instance.TrackEvent("Started GroupManagerService");
        }

        /// <summary>
        /// Counts radars and cameras over every group in the current configuration, including
        /// groups without a radar; for example, groups with 1 and 2 radars give RadarCount 3. On
        /// failure the error is tracked and the dictionary comes back with whatever was added
        /// before the throw, possibly empty.
        /// </summary>
        public Dictionary<string, double> GetMetrics()
        {
            var metrics = new Dictionary<string, double>();

            try
            {
                metrics.Add(MetricsRadarCount, configurationManager.Configuration.ControlGroups.SelectMany(cg => cg.RadarList).Count());
                metrics.Add(MetricsCameraCount, configurationManager.Configuration.ControlGroups.SelectMany(cg => cg.CameraList).Count());
            }
            catch (Exception ex)
            {
                TrackerFactory.Instance.TrackError("Get Metrics Failed", ex);
            }

            return metrics;
        }

        public void Stop()
        {
            // Client events are detached first so none reaches a group that is being torn down.
            serviceCommunication.UnRegisterListener();
            serviceCommunication.OnRefreshGroup -= OnRefreshGroup;
            serviceCommunication.OnRefreshStates -= OnRefreshStates;
            serviceCommunication.OnSetValue -= OnSetValue;

            CancellationTokenHandler.CancelRequest(ref cts);

            // Only groups present in the current configuration that have a radar are stopped here.
            foreach (var controlGroup in configurationManager.Configuration.ControlGroups.FindAll(c => c.VerifyControlGroupHasRadar()))
            {
                StopAndDeleteServiceGroup(controlGroup.Id);
            }

            TrackerFactory.Instance.TrackEvent("Stopped GroupManagerService");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the shared DeviceManagerService instance and the wait handle; stopping groups
        /// and cancelling the token are left to Stop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DeviceManagerService.Instance.Dispose();
                    autoResetEvent?.Dispose();
                }

                disposedValue = true;
            }
        }

        private void HandleRadarEvents(CancellationToken ct)
        {
            // Any exception, including one thrown while waiting for data, is logged and the loop
            // goes on; it only ends once the token is cancelled.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var items = processEventsService.GetEventData(ct);

                    foreach (var eventData in items)
                    {
                        // Events for a group id that is no longer running are dropped.
                        if (serviceGroups.TryGetValue(eventData.GroupId, out var serviceGroup))
                        {
                            serviceGroup.Track(eventData);
                        }
                    }

                    autoResetEvent.WaitOne(TimeSpan.FromMilliseconds(TimeToSleepBetweenRadarEventsInMs));
                }
                catch (Exception ex)
                {
                    Log.Error("HandleRadarEvents failed with error.", ex);
                    TrackerFactory.Instance.TrackError("HandleRadarEvents failed with error.", ex);
                }
            }

            Log.Info("Stopped processing HandleRadarEvents");
            TrackerFactory.Instance.TrackEvent("Stopped processing HandleRadarEvents");
        }

        private void OnSetValue(object sender, SetValueHandlerEventArgs e)
        {
            lock (syncRoot)
            {
                Log.Info("Set value from client: " + e.Id + " " + e.Value);

                // An empty id is ignored; any other id that has no running group makes the indexer
                // throw KeyNotFoundException back to the event's sender.
                var groupId = e.Id.ParseGuidFromString();
                if (groupId != Guid.Empty)
                {
                    serviceGroups[groupId].Reload(new GroupUpdateData(e.Value, GroupUpdateTypes.SetManualTarget));
                }
            }
        }

        private void OnRefreshStates(object sender, EventArgs e)
        {
            lock (syncRoot)
            {
                // Keys is a snapshot, and groups can be removed outside the lock, so TryGetValue
                // skips any group deleted meanwhile.
                foreach (var groupId in serviceGroups.Keys)
                {
                    if (serviceGroups.TryGetValue(groupId, out var serviceGroup))
                    {
                        serviceGroup.Reload(new GroupUpdateData(null, GroupUpdateTypes.RefreshState));
                    }
                }

                Log.Info("Refreshed state of all groups");
            }

            // Runs outside the lock so other callbacks are not held up by the collection.
            GC.Collect();

            TrackerFactory.Instance.TrackEvent("Refresh state");
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "VSTHRD110:Observe result of async calls", Justification = "Legacy code")]
        private void OnRefreshGroup(object sender, GroupUpdateEventArgs e)
        {
            // The group is looked up in settings freshly read from disk, and its presence there is
            // compared with the running groups to choose between reload, delete or add; if it is
            // in neither, only the event is tracked.
            var updatedOrNewControlGroup = configurationManager.LoadAndGetSettingsFromFilesystem().ControlGroups.Find(g => g.Id == e.Id);

            if (updatedOrNewControlGroup != null && serviceGroups.TryGetValue(e.Id, out var groupService))
            {
                // One radar or camera flagged for maintenance in any group puts every group into
                // maintenance mode, and none flagged clears it on all of them.
                var isMaintenance = configurationManager.Configuration.ControlGroups.Any(g => g.RadarList.Any(r => r.IsMaintenance) ||
                                       g.CameraList.Any(c => c.IsMaintenance));
                foreach (var cg in serviceGroups.Values)
                {
                    // Global maintenance mode for all groups is triggered if a unit has been set in maintenace mode from the central service
                    cg.SetInMaintenanceModeOrNot(isMaintenance);
                }

                Task.Run(() =>
                {
                    // The radar is reloaded with the group's first radar, or null if the list is
                    // empty, before the group service gets the whole configuration; both run on a
                    // pool thread, so the handler does not wait for them.
                    serviceGroupRadar[e.Id].Reload(updatedOrNewControlGroup.RadarList.FirstOrDefault(), updatedOrNewControlGroup.Priority);
                    groupService.Reload(new GroupUpdateData(updatedOrNewControlGroup, GroupUpdateTypes.UpdateConfiguration));
                }, cts.Token);
            }
            else if (serviceGroups.ContainsKey(e.Id) && updatedOrNewControlGroup == null)
            {
                Task.Run(() =>
                {
                    Log.Debug($"Group {e.Id} will be deleted.");
                    StopAndDeleteServiceGroup(e.Id);
                    Log.Debug($"Group {e.Id} has been deleted.");
                }, cts.Token);

                // Sent right away, so clients can receive GroupRemoved before the background stop
                // has finished.
                serviceCommunication.SendStatusInfo(new StateChangedEventArgs(e.Id)
                {
                    ControlGroupStatus = Telvonex.RadarTracker.Service.ControlGroupStatus.GroupRemoved
                });
                Log.Info("Group has been deleted");
            }
            else if (!serviceGroups.ContainsKey(e.Id) && updatedOrNewControlGroup != null)
            {
                // Runs synchronously; a group without a radar is not added.
                StartAndAddRadarServiceGroup(updatedOrNewControlGroup, cts.Token);
                Log.Info("Group has been added");
            }

            TrackerFactory.Instance.TrackEvent("Refresh Group");
        }

        private void HandlePropertyEventsForAllGroups(object sender, PropertyStateEventArgs e)
        {
            lock (syncRoot)
            {
                // Indexer throws KeyNotFoundException if the group has already been removed.
                serviceGroups[e.GroupId].Reload(new GroupUpdateData(e, GroupUpdateTypes.UpdatePropertyState));
                Log.Info("Updated property events");
            }
        }

        private void HandleRadarDeviceEventsForAllGroups(object sender, DeviceStateGroupEventArgs deviceStateGroupEventArgs)
        {
            lock (syncRoot)
            {
                // Only the device state is passed on, not the event's other fields.
                serviceGroups[deviceStateGroupEventArgs.GroupId].Reload(new GroupUpdateData(deviceStateGroupEventArgs.DeviceState, GroupUpdateTypes.DeviceState));
            }
        }

        /// <summary>
        /// Creates and stores the radar service, then the group service, then starts the radar,
        /// attaches its state handlers and finally starts the group. The group service reports
        /// status and tracking data to clients through serviceCommunication.
        /// </summary>
        private void StartAndAddRadarServiceGroup(ControlGroupConfig controlGroup, CancellationToken ct)
        {
            if (!controlGroup.VerifyControlGroupHasRadar())
            {
                return;
            }

            // Throws ArgumentException for an id that is already running, before the group service
            // is created.
            serviceGroupRadar.Add(
                controlGroup.Id,
                new RadarService.Radar.RadarService(controlGroup.RadarList.First(), controlGroup.Id, controlGroup.Priority, processEventsService)
            );

            // TryAdd keeps an existing entry and returns false instead of replacing it.
            serviceGroups.TryAdd(
                controlGroup.Id,
                new GroupService(controlGroup, stateChangedArgs => serviceCommunication.SendStatusInfo(stateChangedArgs),
                    trackingDataArgs => serviceCommunication.SendTrackingData(trackingDataArgs))
            );

            serviceGroupRadar[controlGroup.Id].Start(ct);
            serviceGroupRadar[controlGroup.Id].OnRadarPropertyStateChanged += HandlePropertyEventsForAllGroups;
            serviceGroupRadar[controlGroup.Id].OnRadarDeviceStateChanged += HandleRadarDeviceEventsForAllGroups;
            serviceGroups[controlGroup.Id].Start(ct);
        }

        /// <summary>
        /// The radar is stopped and its handlers detached before the entry goes away. The group is
        /// removed before Stop, so the event loop no longer routes events to it, and an unknown id
        /// does nothing.
        /// </summary>
        private void StopAndDeleteServiceGroup(Guid groupId)
        {
            if (serviceGroupRadar.TryGetValue(groupId, out var serviceRadar))
            {
                serviceRadar.Stop();
                serviceRadar.OnRadarPropertyStateChanged -= HandlePropertyEventsForAllGroups;
                serviceRadar.OnRadarDeviceStateChanged -= HandleRadarDeviceEventsForAllGroups;
                serviceGroupRadar.Remove(groupId);
            }

            if (serviceGroups.TryRemove(groupId, out var serviceGroup))
            {
                serviceGroup.Stop();
            }
        }
    }
}
