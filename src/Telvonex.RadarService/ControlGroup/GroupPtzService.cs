/*
 * Runs the PTZ cameras of one control group. For each configured tracker unit it starts a metadata
 * reader and, for calibrated units, a controller, and keeps their long-running tasks per unit id
 * in runTasks. Analytics updates go through UpdateTrackingStateWithAnalyticsData. That path
 * carries missing objects forward as ghosts, lets each tracking camera claim objects through the
 * analytics service, pushes a target or NoTarget to each controller, and sends the combined list
 * out through the communication callback. Reload applies a new group configuration, starting added
 * units and tearing down removed ones; Stop stops everything, waits on every task and disposes.
 * Shared maps and lists are guarded by syncRoot, and camera registration in StartPtzCameraAsync by
 * a one-slot semaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarService.Communication;
using Telvonex.RadarService.ControlGroup.Extensions;
using Telvonex.RadarService.Ptz;
using Telvonex.RadarService.Service;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat.Analytics;
using Telvonex.RadarTracker.ObjectAnalysis;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;

#pragma warning disable SA1201

namespace Telvonex.RadarService.ControlGroup
{
    internal sealed class GroupPtzService : IGroupPtzService, IGenericService
    {
        /// <summary>
        /// Used as both the initial and the maximum count, so the semaphore acts as an async mutex.
        /// </summary>
        private const int MaxCountLock = 1;
        private readonly IObjectAnalyticsService objectAnalyticsService;
        private readonly IDictionary<Guid, PtzController> ptzControllers;
        private readonly IDictionary<Guid, PtzMetadataReader> ptzMetadataReaders;
        /// <summary>
        /// Holds every task started for a unit (init, reader loop, controller loop), keyed by
        /// tracker unit id, so that removal or Stop can wait for them before disposing.
        /// </summary>
        private readonly IDictionary<Guid, List<Task>> runTasks;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Guards ptzCameras in StartPtzCameraAsync, where an await happens inside the critical
        /// section and a lock statement cannot be used.
        /// </summary>
        private readonly SemaphoreSlim semaphoreLock = new SemaphoreSlim(MaxCountLock, MaxCountLock);
        /// <summary>
        /// Holds every started camera, including those left without a reader or controller. This
        /// list is reported in SendTrackingData and walked by Stop and by the removal pass in
        /// Reload.
        /// </summary>
        private readonly List<PtzCamera> ptzCameras;
        /// <summary>
        /// Holds only cameras that got a controller in InitPtzController. Tracking updates and
        /// target pushes walk this list and index ptzControllers by each entry's id.
        /// </summary>
        private readonly List<PtzCamera> ptzTrackingCameras;
        private readonly Action<TrackingDataEventArgs> communicationProvider;
        /// <summary>
        /// Holds the objects from the last update, ghosts included. It is used to detect objects
        /// that disappeared and to carry TrackedMeter forward by ObjectId.
        /// </summary>
        private readonly List<AnalyticsObject> previousAnalyticsObjects;
        /// <summary>
        /// Holds object ids claimed by cameras during the current update. It is cleared once per
        /// update and grows camera by camera.
        /// </summary>
        private List<int> alreadyTrackedObjects;
        private Telvonex.RadarTracker.Configuration.ControlGroup controlGroup;

        public GroupPtzService(
            Telvonex.RadarTracker.Configuration.ControlGroup controlGroup,
            IObjectAnalyticsService objectAnalyticsService,
            Action<TrackingDataEventArgs> communicationProvider)
        {
            this.controlGroup = controlGroup;
            this.objectAnalyticsService = objectAnalyticsService;
            this.communicationProvider = communicationProvider;

            ptzMetadataReaders = new Dictionary<Guid, PtzMetadataReader>();
            ptzControllers = new Dictionary<Guid, PtzController>();
            runTasks = new Dictionary<Guid, List<Task>>();
            ptzTrackingCameras = new List<PtzCamera>();
            ptzCameras = new List<PtzCamera>();
            previousAnalyticsObjects = new List<AnalyticsObject>();
            alreadyTrackedObjects = new List<int>();
        }

        public event EventHandler<DeviceStateEventArgs> OnDeviceState;

        public event EventHandler<TrackingStateChangeEventArgs> OnPtzTrackingStateChanged;

        public event EventHandler<ErrorStateChangedEventArgs> OnPtzTrackingErrorHappened;

        public event EventHandler OnAnalyticsObjectRemoved;

        public void Start(CancellationToken ct)
        {
            foreach (var ptzCameraUnit in this.controlGroup.CameraList)
            {
                // Each start is handed to Track instead of being awaited, so Start returns at once
                // and units start concurrently up to the semaphore.
                this.StartPtzCameraAsync(ptzCameraUnit, ct).Track(TrackerFactory.Instance, "Start Ptz Camera");
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "VSTHRD002:Avoid problematic synchronous waits", Justification = "Legacy code")]
        public void Stop()
        {
            // Readers and controllers are stopped and unsubscribed first, then every task of every
            // unit is waited on, and only then are they disposed. This way no running loop touches
            // a disposed object.
            this.StopPtzCameras(this.ptzCameras, () => Task.WaitAll(this.runTasks.SelectMany(s => s.Value).ToArray()));
            this.ptzMetadataReaders.Clear();
            this.ptzControllers.Clear();
        }

        public void Reload(Telvonex.RadarTracker.Configuration.ControlGroup updatedControlGroup, CancellationToken ct)
        {
            // The whole reload runs under syncRoot so tracking updates cannot walk the camera
            // lists while they change. AddTask and WaitAndRemoveTask take the same Monitor lock,
            // which is reentrant, so their nested locks do not block here.
            lock (this.syncRoot)
            {
                this.controlGroup = updatedControlGroup;
                Log.Info("Reload group ptz service");

                foreach (var ptzCameraTrackerUnit in this.controlGroup.CameraList)
                {
                    // The lookup is against tracking cameras only. A unit that had a reader but no
                    // controller therefore lands in the else branch and is started again, and
                    // StartPtzCameraAsync replaces the earlier camera with the same serial number.
                    var ptzCamera = this.ptzTrackingCameras.Find(s => s.TrackerUnit.Id == ptzCameraTrackerUnit.Id);
                    if (ptzCamera != null)
                    {
                        // Computed before UpdateTrackerUnit, since afterwards both Enabled values
                        // are equal and the change could no longer be seen.
                        var hasChanged = ptzCamera.TrackerUnit.Enabled != ptzCameraTrackerUnit.Enabled;

                        ptzCamera.UpdateTrackerUnit(ptzCameraTrackerUnit, true);

                        if (this.TryGetPtzController(ptzCamera.TrackerUnit.Id, out var ptzController))
                        {
                            Log.Info($"Ptz Controller for Group is not configured. {this.controlGroup.Name}");
                            ptzController.Reload(ptzCameraTrackerUnit, this.controlGroup.Priority);
                        }

                        if (this.TryGetPtzMetadataReader(ptzCamera.TrackerUnit.Id, out var ptzMetadataReader))
                        {
                            Log.Info($"Ptz metadata reader for Group is not configured. {this.controlGroup.Name}");
                            ptzMetadataReader.Reload(ptzCameraTrackerUnit);
                        }

                        // Only a flip of Enabled acts here: enabling adds a new controller run
                        // task for the unit, and disabling stops the controller. Units whose flag
                        // did not change keep their running loop.
                        if (hasChanged)
                        {
                            if (ptzCamera.TrackerUnit.Enabled)
                            {
                                this.AddTask(ptzCamera.TrackerUnit.Id, RunPtzControllerAsync(ptzController, ct));
                            }
                            else
                            {
                                ptzController.Stop();
                            }
                        }
                    }
                    else
                    {
                        Log.Info("Added new ptz camera to group or camera that been calibrated.");
                        this.AddTask(ptzCameraTrackerUnit.Id, this.StartPtzCameraAsync(ptzCameraTrackerUnit, ct));
                    }
                }

                // find removed camera and stop
                var removedCameras = this.ptzCameras.FindAll(
                    p => !this.controlGroup.CameraList.Select(c => c.Id).Contains(p.TrackerUnit.Id));

                // A removed camera is any started camera whose id is absent from the new
                // CameraList; if there are none, there is nothing to tear down.
                if (!removedCameras.Any())
                {
                    return;
                }

                foreach (var ptzCamera in removedCameras)
                {
                    // Teardown order per unit: stop the reader and controller so their loops end,
                    // wait for the unit's tasks, then dispose and drop the unit from every map and
                    // list.
                    this.ptzControllers.TryGetValue(ptzCamera.TrackerUnit.Id, out var ptzController);
                    this.ptzMetadataReaders.TryGetValue(ptzCamera.TrackerUnit.Id, out var ptzMetadataReader);
                    ptzController?.Stop();
                    ptzMetadataReader?.Stop();

                    Log.Info("Deleted device: " + ptzCamera.TrackerUnit.Name);

                    this.WaitAndRemoveTask(ptzCamera.TrackerUnit.Id);
                    ptzMetadataReader?.Dispose();
                    ptzController?.Dispose();
                    this.ptzMetadataReaders.Remove(ptzCamera.TrackerUnit.Id);
                    this.ptzControllers.Remove(ptzCamera.TrackerUnit.Id);
                    this.ptzCameras.Remove(ptzCamera);
                    this.ptzTrackingCameras.Remove(ptzCamera);
                }
            }
        }

        public void UpdateTrackingStateWithAnalyticsData(IEnumerable<AnalyticsObject> analyticsObjects, bool? isOffSchedule, bool isRadarAlarmHigh)
        {
            lock (this.syncRoot)
            {
                // The lock keeps Reload and StopTracking from changing cameras or controllers in
                // the middle of an update.
                this.UpdateTrackingState(analyticsObjects, isOffSchedule, isRadarAlarmHigh);
            }
        }

        public void StopTracking()
        {
            lock (this.syncRoot)
            {
                // Sends NoTarget to every controller without touching stored analytics, so the
                // next update can push targets again through UpdatePtzStates.
                foreach (var ptzController in this.ptzControllers.Values)
                {
                    ptzController.NoTarget();
                }
            }
        }

        private bool TryGetPtzController(Guid ptzCameraId, out PtzController ptzController)
        {
            return this.ptzControllers.TryGetValue(ptzCameraId, out ptzController);
        }

        private bool TryGetPtzMetadataReader(Guid ptzCameraId, out PtzMetadataReader ptzMetadataReader)
        {
            return this.ptzMetadataReaders.TryGetValue(ptzCameraId, out ptzMetadataReader);
        }

        private void AddTask(Guid ptzCameraId, Task toRun)
        {
            lock (this.syncRoot)
            {
                // A unit can collect several tasks: init, reader, controller, and later controller
                // restarts from Reload. New tasks are therefore appended to an existing list.
                if (this.runTasks.TryGetValue(ptzCameraId, out var tasks))
                {
                    tasks.Add(toRun);
                }
                else
                {
                    var newTasks = new List<Task>
                    {
                        toRun,
                    };

                    this.runTasks.Add(ptzCameraId, newTasks);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "VSTHRD002:Avoid problematic synchronous waits", Justification = "Legacy code")]
        private void WaitAndRemoveTask(Guid ptzCameraId)
        {
            lock (this.syncRoot)
            {
                // Units that never got a task, such as disabled or maintenance ones, have nothing
                // to wait on.
                if (!this.runTasks.TryGetValue(ptzCameraId, out var tasks))
                {
                    return;
                }

                // Blocks while holding syncRoot until every task of the unit finishes. If one of
                // them faulted, WaitAll throws an AggregateException and the entry is not removed.
                Task.WaitAll(tasks.ToArray());
                this.runTasks.Remove(ptzCameraId);
            }
        }

        private void UpdateTrackingState(IEnumerable<AnalyticsObject> analyticsObjects, bool? isOffSchedule, bool isRadarAlarmHigh)
        {
            var ghostList = new List<AnalyticsObject>();

            // A ghost is dropped once GetTimeWithGhostTimerRemoved exceeds GhostObjectTimeoutMs.
            // For example, with a 3000 ms timeout, a ghost at 3500 ms is dropped and one at
            // exactly 3000 ms is kept, because the test is strictly greater.
            var outdateGhostObjectList = this.previousAnalyticsObjects.FindAll(
                item => item.IsGhost
                && (item.GetTimeWithGhostTimerRemoved() > TimeSpan.FromMilliseconds(UserSettings.Parameters.GhostObjectTimeoutMs)));

            foreach (var outdatedObject in outdateGhostObjectList)
            {
                this.previousAnalyticsObjects.Remove(outdatedObject);
                // Dropped ghosts also lose their crossline entries.
                if (outdatedObject.IncludeCrosslineList.Any())
                {
                    outdatedObject.IncludeCrosslineList.Clear();
                }
            }

            // Raised on every update, whether or not any ghost was dropped.
            this.OnAnalyticsObjectRemoved?.Invoke(this, EventArgs.Empty);

            // Previous objects with no matching ObjectId in the new input are kept as ghosts, so a
            // missing object stays in the list until its timeout drops it. For example, previous
            // ids 1, 2, 3 and input ids 1, 3 make object 2 a ghost, which is appended after the
            // input objects.
            foreach (var objMiss in
                this.previousAnalyticsObjects.FindAll(p => analyticsObjects.All(p2 => p2.ObjectId != p.ObjectId)))
            {
                ghostList.Add(objMiss);

                if (!objMiss.IsGhost)
                {
                    objMiss.IsGhost = true;
                }
            }

            var newObjectList = analyticsObjects.ToList();
            newObjectList.AddRange(ghostList);

            // TrackedMeter is copied from the previous record with the same ObjectId, while new
            // objects keep their own value. For a ghost, the previous record is the same instance.
            foreach (var objectItem in newObjectList)
            {
                var prevObjectItem = this.previousAnalyticsObjects.Find(item => item.ObjectId == objectItem.ObjectId);
                if (prevObjectItem != null)
                {
                    objectItem.TrackedMeter = prevObjectItem.TrackedMeter;
                }
            }

            // The combined list, ghosts included, becomes the baseline for the next call, and the
            // claimed ids start empty.
            this.previousAnalyticsObjects.Clear();
            this.alreadyTrackedObjects.Clear();
            this.previousAnalyticsObjects.AddRange(newObjectList);

            // Cameras run in list order, and each one receives the ids claimed by the cameras
            // before it.
            foreach (var ptzCamera in this.ptzTrackingCameras)
            {
                this.UpdateTrackingStateForCamera(ptzCamera, newObjectList, isRadarAlarmHigh, isOffSchedule);
            }

            // Targets are pushed only after every tracking camera has been assigned.
            this.UpdatePtzStates();

            this.SendTrackingData(newObjectList);
        }

        private void UpdateTrackingStateForCamera(PtzCamera camera, List<AnalyticsObject> analyticsObjects, bool isRadarAlarmHigh, bool? isOffSchedule)
        {
            var parameters = UserSettings.Parameters.TrackingParameters;

            // Per-unit tracking parameters override the global ones when present.
            if (camera.TrackerUnit?.TrackingSettings?.TrackingParameters != null)
            {
                parameters = camera.TrackerUnit?.TrackingSettings?.TrackingParameters;
            }

            // Objects with ObjectId -1 are removed from the shared list itself. Once any tracking
            // camera is processed, they are therefore also missing from the data sent afterwards,
            // though previousAnalyticsObjects still holds them.
            analyticsObjects.RemoveAll(item => item.ObjectId == -1);

            if (camera.TrackerUnit == null)
            {
                return;
            }

            var cameraPtzState = this.ptzControllers[camera.TrackerUnit.Id].GetCurrentPtzPosition();
            var maxFieldAngle = this.ptzControllers[camera.TrackerUnit.Id].GetMaxFieldAngle();
            // Without a current position from its controller, the camera gets no assignment this
            // round.
            if (cameraPtzState == null)
            {
                return;
            }

            List<AnalyticsObject> analytics;

            // Bypasses trackerUnits and map triggered radar data
            if (analyticsObjects.Any(a => a.Type == ClassificationType.external))
            {
                // If any external object is present, only external objects are passed on. They
                // skip the schedule, alarm, exclusion, class and scenario checks.
                analytics = analyticsObjects.FindAll(a => a.Type == ClassificationType.external);
            }
            else if (this.ShouldTrackObjects(isOffSchedule, isRadarAlarmHigh))
            {
                // Otherwise, objects must be non-excluded and must match the unit's class and
                // scenario settings.
                analytics = analyticsObjects.FindAll(item => !item.IsExcluded)
                    .FindAll(item => item.IsIncludedClassType(camera.TrackerUnit.TrackingSettings))
                    .FindAll(item => item.IsIncludedScenarios(camera.TrackerUnit.TrackingSettings));
            }
            else
            {
                // When off schedule or waiting for an alarm, an empty list is still passed, so the
                // service is called for this camera with no candidates.
                analytics = new List<AnalyticsObject>();
            }

            var objectsInThisCamera = this.objectAnalyticsService.UpdateTrackingCamera(
                this.controlGroup.Map,
                analytics,
                camera,
                cameraPtzState,
                this.alreadyTrackedObjects,
                parameters,
                maxFieldAngle);

            if (objectsInThisCamera != null)
            {
                // Concat and ToList build a new list rather than appending to the old one.
                this.alreadyTrackedObjects = this.alreadyTrackedObjects.Concat(objectsInThisCamera).ToList();
            }
        }

        private void SendTrackingData(IList<AnalyticsObject> analyticsObjects)
        {
            // Reports every started camera, not only tracking ones, together with the objects of
            // this update.
            var eventArgs = new TrackingDataEventArgs(this.controlGroup.Id)
            {
                AnalyticsObjectList = analyticsObjects,
                PtzCameraList = this.ptzCameras
            };

            this.communicationProvider.Invoke(eventArgs);
        }

        private void UpdatePtzStates()
        {
            foreach (var camera in this.ptzTrackingCameras)
            {
                // A camera with tracked objects gets its target pan, tilt and FOV. NewTarget is
                // passed once and then reset, so later updates send the same target as not new.
                if (camera.TrackingObjectsIdList.Count != 0)
                {
                    this.ptzControllers[camera.TrackerUnit.Id]
                        .UpdatePtzTarget(camera.TargetPan, camera.TargetTilt, camera.TargetFov, camera.NewTarget);
                    camera.NewTarget = false;
                }
                else
                {
                    // A camera with no tracked objects has its controller told that there is no
                    // target.
                    this.ptzControllers[camera.TrackerUnit.Id].NoTarget();
                }
            }
        }

        private void OnPtzCameraTrackingErrorStateChanged(object sender, ErrorStateChangedEventArgs errorState)
        {
            // Re-raised with this service as sender, while the tracking-state and device-state
            // events keep the original sender.
            this.OnPtzTrackingErrorHappened?.Invoke(this, errorState);
        }

        private void OnPtzCameraTrackingStateChanged(object sender, TrackingStateChangeEventArgs trackingState)
        {
            this.OnPtzTrackingStateChanged?.Invoke(sender, trackingState);
        }

        private void OnDeviceStateChanged(object sender, DeviceStateEventArgs deviceState)
        {
            this.OnDeviceState?.Invoke(sender, deviceState);
        }

        private void OnPtzStateChanged(object sender, PtzStateChangedEventArgs e)
        {
            // Reader-only cameras have no controller, so their position updates are dropped here.
            if (this.TryGetPtzController(e.Camera.TrackerUnit.Id, out var ptzController))
            {
                ptzController.UpdateCurrentPtzPosition(e.Camera.PtzState);
            }
        }

        private bool ShouldTrackObjects(bool? isOffSchedule, bool isRadarAlarmHigh)
        {
            // A null schedule state counts like off schedule, so nothing is tracked. For example,
            // isOffSchedule false, OnlyTrackOnAlarm true and alarm low gives false, while the same
            // with alarm high gives true.
            if (!isOffSchedule.HasValue || isOffSchedule.Value)
            {
                return false;
            }

            // Both operands are plain booleans, so the non-short-circuit OR gives the same result
            // as ||.
            return !this.controlGroup.OnlyTrackOnAlarm | isRadarAlarmHigh;
        }

        private void StopPtzCameras(IList<PtzCamera> cameras, Action waitOnTasks)
        {
            foreach (var ptzCamera in cameras)
            {
                if (this.ptzMetadataReaders.TryGetValue(ptzCamera.TrackerUnit.Id, out var ptzMetadataReader))
                {
                    ptzMetadataReader.Stop();
                    ptzMetadataReader.OnPtzStateChanged -= this.OnPtzStateChanged;
                    ptzMetadataReader.OnPtzDeviceStateChanged -= this.OnDeviceStateChanged;
                }

                if (this.ptzControllers.TryGetValue(ptzCamera.TrackerUnit.Id, out var ptzController))
                {
                    ptzController.Stop();
                    ptzController.OnPtzChangedTrackingState -= this.OnPtzCameraTrackingStateChanged;
                    ptzController.OnPtzTrackingErrorStateChanged -= this.OnPtzCameraTrackingErrorStateChanged;
                }
            }

            // The wait sits between the stop pass and the dispose pass, so every loop has ended
            // before anything is disposed.
            waitOnTasks();

            foreach (var ptzCamera in cameras)
            {
                if (this.ptzMetadataReaders.TryGetValue(ptzCamera.TrackerUnit.Id, out var ptzMetadataReader))
                {
                    ptzMetadataReader.Dispose();
                }

                if (this.ptzControllers.TryGetValue(ptzCamera.TrackerUnit.Id, out var ptzController))
                {
                    ptzController.Dispose();
                }
            }
        }

        private async Task StartPtzCameraAsync(TrackerUnit trackerUnit, CancellationToken ct)
        {
            var camera = new PtzCamera(trackerUnit);

            // Serializes access to ptzCameras across concurrent starts. The wait honours
            // cancellation, and the release in finally runs even when the replacement step throws.
            await this.semaphoreLock.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                // A unit is matched here by device serial number, compared case-insensitively, so
                // a re-added or recalibrated unit with a new id replaces the earlier camera.
                var existingCamera = this.ptzCameras.FirstOrDefault(
                    s =>
                        string.Equals(
                            s.TrackerUnit.Device.SerialNumber,
                            camera.TrackerUnit.Device.SerialNumber,
                            StringComparison.OrdinalIgnoreCase));

                if (existingCamera != null)
                {
                    this.ptzCameras.Remove(existingCamera);

                    // The earlier reader is unsubscribed and stopped before its tasks are awaited,
                    // so its loop can end and the wait returns.
                    if (this.ptzMetadataReaders.TryGetValue(existingCamera.TrackerUnit.Id, out var ptzMetadataReaderToRemove))
                    {
                        ptzMetadataReaderToRemove.OnPtzDeviceStateChanged -= this.OnDeviceStateChanged;
                        ptzMetadataReaderToRemove.OnPtzStateChanged -= this.OnPtzStateChanged;
                        ptzMetadataReaderToRemove.Stop();
                        this.ptzMetadataReaders.Remove(existingCamera.TrackerUnit.Id);

                        if (this.runTasks.TryGetValue(existingCamera.TrackerUnit.Id, out var ptzTasks))
                        {
                            await Task.WhenAll(ptzTasks).ConfigureAwait(false);
                        }

                        ptzMetadataReaderToRemove.Dispose();
                        this.runTasks.Remove(existingCamera.TrackerUnit.Id);
                    }
                }

                // The camera is listed even when it will not run, so it still appears in the
                // reported tracking data.
                this.ptzCameras.Add(camera);
            }
            finally
            {
                this.semaphoreLock.Release();
            }

            // Maintenance, disabled or non-PTZ units stay listed but get no reader or controller.
            if (trackerUnit.IsMaintenance || !trackerUnit.Enabled || !trackerUnit.IsPtzSupported)
            {
                return;
            }

            var initSuccess = this.InitPtzReaderAsync(camera, ct);
            // The init task is registered before it is awaited, so removal or Stop also waits for
            // an initialization still in progress.
            this.AddTask(camera.TrackerUnit.Id, initSuccess);

            // Normal initialization
            if (await initSuccess.ConfigureAwait(false))
            {
                // The reader loop starts only after a successful init; a false result leaves the
                // reader registered but idle.
                this.AddTask(camera.TrackerUnit.Id, RunPtzReaderAsync(this.ptzMetadataReaders[camera.TrackerUnit.Id], ct));

                // Silent reader mode without calibration
                if (camera.TrackerUnit.IsConfigured && !UserSettings.Parameters.DebugParameters.DisablePtzControl)
                {
                    // A controller is created only for configured units with PTZ control not
                    // disabled in debug settings. Otherwise the reader runs alone and the camera
                    // never joins tracking updates.
                    this.InitPtzController(camera);
                    this.AddTask(camera.TrackerUnit.Id, RunPtzControllerAsync(this.ptzControllers[camera.TrackerUnit.Id], ct));
                }
            }
        }

        private async Task<bool> InitPtzReaderAsync(PtzCamera camera, CancellationToken ct)
        {
            PtzMetadataReader ptzMetadataReader;
            lock (this.syncRoot)
            {
                // An existing reader for the id counts as success and is not initialized again.
                if (this.ptzMetadataReaders.ContainsKey(camera.TrackerUnit.Id))
                {
                    return true;
                }

                ptzMetadataReader = new PtzMetadataReader(camera);
                this.ptzMetadataReaders.Add(camera.TrackerUnit.Id, ptzMetadataReader);
            }

            // Handlers are attached outside the lock, after the reader is already visible in the
            // map.
            ptzMetadataReader.OnPtzDeviceStateChanged += this.OnDeviceStateChanged;
            ptzMetadataReader.OnPtzStateChanged += this.OnPtzStateChanged;

            return await ptzMetadataReader.InitAsync(ct).ConfigureAwait(false);
        }

        private void InitPtzController(PtzCamera camera)
        {
            lock (this.syncRoot)
            {
                this.ptzTrackingCameras.Add(camera);

                // Created with the group's id and priority as they stand now; Reload later passes
                // a new priority through the controller's Reload.
                var newPtzController = new PtzController(camera, this.controlGroup.Id, this.controlGroup.Priority);
                newPtzController.OnPtzChangedTrackingState += this.OnPtzCameraTrackingStateChanged;
                newPtzController.OnPtzTrackingErrorStateChanged += this.OnPtzCameraTrackingErrorStateChanged;
                this.ptzControllers.Add(camera.TrackerUnit.Id, newPtzController);
            }
        }

        private static Task RunPtzReaderAsync(PtzMetadataReader ptzMetadataReader, CancellationToken ct)
        {
            // Because ct is passed to Task.Run, a token that is already cancelled yields a
            // cancelled task and the delegate never runs.
            return Task.Run(
                () =>
                {
                    ptzMetadataReader.Start(ct);

                    // Stop runs after Start returns, so the reader is stopped even when its loop
                    // ends on its own.
                    ptzMetadataReader.Stop();
                    Log.Info("PTZ metadata reader stopped");
                },
                ct);
        }

        private static Task RunPtzControllerAsync(PtzController ptzController, CancellationToken ct)
        {
            return Task.Run(
                () =>
                {
                    // Occupies a pool thread until the controller's Run returns, after which the
                    // stop is logged.
                    ptzController.Run();
                    Log.Info("PTZ controller stopped");
                },
                ct);
        }
    }
}
