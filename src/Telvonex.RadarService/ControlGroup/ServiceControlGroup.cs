/*
 * Coordinates one control group, in which a single radar feed drives a set of PTZ cameras, and
 * publishes the group's combined status and telemetry. Start runs on a background task: it starts
 * each camera's reader and controller, then the radar reader, and records those tasks in runTasks.
 * StopAsync flags the group as stopping, stops readers and controllers, waits on runTasks, and
 * then unhooks handlers and clears the camera collections. Radar frames and events arrive through
 * OnRadarMetadata under metaDataLock: analytics frames become tracked objects shared out across
 * cameras, and event messages update the alarm, schedule and interference flags.
 * FireGroupChangedEvent folds device states and those flags into one ControlGroupStatus under
 * spinLock.
 */
namespace Telvonex.RadarService.ControlGroup
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Serialization;
    using RadarTracker.Configuration;
    using RadarTracker.Metadata.Analytics;
    using RadarTracker.Metadata.Events;
    using RadarTracker.ObjectAnalysis;
    using RadarTracker.Ptz;
    using RadarTracker.Radar.Analytics;
    using RadarTracker.Service;
    using RadarTracker.Tracking;
    using RadarService.Communication;
    using RadarService.Ptz;
    
    using ApplicationTracking;
    using LoggerRegistryConfig;

    public class ServiceControlGroup : IDisposable
    {
        #region Fields

        /// <summary>
        /// Prefix of the event data item that carries the crossing object's id; it is matched with
        /// StartsWith, so any item name beginning with it qualifies.
        /// </summary>
        private const string ObjectTrackId = "track_id";
        private const string LinesCrossed = "LinesCrossed";
        /// <summary>
        /// Name and expected value of the failure-reason item; UpdateInterference reads the
        /// disruption item only when the reason has this value, and compares the disruption value
        /// with the same string.
        /// </summary>
        private const string ReasonString = "reason";
        private const string ReasonCodeOneString = "1";
        private const string DisruptionPropertyString = "disruption";
        
        /// <summary>
        /// Signalled at the end of each Start run; it is disposed in Dispose.
        /// </summary>
        private readonly AutoResetEvent stoppedRadarMetadataReader;
        
        private Map map;
        private IObjectAnalyticsService objectAnalyticsService;
        private IRadarMetadata radarMetadataReader;
        /// <summary>
        /// Every background task Start creates goes here, including each camera's init, reader and
        /// controller tasks, so that StopAsync can wait for all of them.
        /// </summary>
        private ConcurrentBag<Task> runTasks = new ConcurrentBag<Task>();
        private Dictionary<PtzCamera, PtzController> ptzControllerDictionary = new Dictionary<PtzCamera, PtzController>();
        private Dictionary<PtzCamera, PtzMetadataReader> ptzMetadataReaderDictionary = new Dictionary<PtzCamera, PtzMetadataReader>();
        /// <summary>
        /// Latest property state per property id, replaced on each update; it feeds RefreshStates
        /// and GetProperty, for example the filter areas used on every frame.
        /// </summary>
        private Dictionary<string, PropertyStateEventArgs> propertyStates = new Dictionary<string, PropertyStateEventArgs>();
        
        /// <summary>
        /// Guards the camera lists, both dictionaries and propertyStates, and is held while state
        /// events are raised. Where it is nested, metaDataLock is always taken first.
        /// </summary>
        private object spinLock = new object();
        /// <summary>
        /// Serializes the stop sequence in StopAsync.
        /// </summary>
        private object stopLock = new object();
        /// <summary>
        /// Serializes radar metadata handling against stopping and against adding tracking cameras,
        /// so a frame never sees a half-updated camera set.
        /// </summary>
        private object metaDataLock = new object();
        
        private ControlGroup controlGroup;
        private bool groupRunning;
        private bool groupStopping;
        private bool groupError;
        
        /// <summary>
        /// Object ids already assigned to a camera during the current frame; it is cleared per
        /// frame and grows camera by camera.
        /// </summary>
        private List<int> alreadyTrackedObjects;
        /// <summary>
        /// Ids of objects that triggered a line crossing; they are passed to the analytics service
        /// and dropped when the object's ghost expires.
        /// </summary>
        private List<int> crosslineObjects = new List<int>();

        /// <summary>
        /// Set from motion-alarm events and by any line crossing; it gates tracking only when the
        /// group has OnlyTrackOnAlarm.
        /// </summary>
        private bool isRadarAlarmHigh;
        /// <summary>
        /// Null means no schedule state is known yet. Start sets it to false when no schedule is
        /// used, and schedule events set it otherwise.
        /// </summary>
        private bool? isOffSchedule;
        /// <summary>
        /// Latest interference flag from hardware-failure events; it forces an error state and a
        /// RadarInterference device entry.
        /// </summary>
        private bool hasRadarInterference;

        #endregion

        public delegate void GroupStateChangedDelegate(object sender, StateChangedArgs e);

        public delegate void GroupTelemetryDataDelegate(object sender, TelemetryEventArgs e);

        public event GroupStateChangedDelegate OnGroupStateChanged;

        public event GroupTelemetryDataDelegate OnGroupTelemetryData;

        #region Properties

        /// <summary>
        /// Last status computed by FireGroupChangedEvent; it is also sent by RefreshStates and
        /// OnPropertyStateChanged.
        /// </summary>
        public ControlGroupStatus ControlGroupStatus { get; set; }

        public Guid ControlGroupId { get; set; }

        /// <summary>
        /// Manually supplied targets, appended to each analytics frame as Security objects, which
        /// then take priority over all detected objects.
        /// </summary>
        public List<Target> ManualTargets { get; set; }

        private List<AnalyticsObject> AnalyticsObjects { get; set; }

        /// <summary>
        /// Objects from the last processed frame; they are used to carry forward ghosts and
        /// TrackedMeter values.
        /// </summary>
        private List<AnalyticsObject> PreviousAnalyticsObjects { get; set; }

        private List<PtzCamera> PtzCameras { get; set; }

        /// <summary>
        /// Subset of PtzCameras that has a controller; only these receive targets.
        /// </summary>
        private List<PtzCamera> PtzTrackingCameras { get; set; }

        #endregion

        /// <summary>
        /// Builds the service without starting anything; groupRunning starts out true, and Start
        /// sets it true again once its work completes.
        /// </summary>
        public ServiceControlGroup(ControlGroup controlGroup)
        {
            this.PtzCameras = new List<PtzCamera>();
            this.PtzTrackingCameras = new List<PtzCamera>();
            this.objectAnalyticsService = new ObjectAnalyticsService();
            
            this.ControlGroupId = controlGroup.Id;
            this.controlGroup = controlGroup;
            this.stoppedRadarMetadataReader = new AutoResetEvent(false);
            this.groupRunning = true;
            this.groupStopping = false;
            this.alreadyTrackedObjects = new List<int>();
            this.ManualTargets = new List<Target>();
        }

        /// <summary>
        /// Runs the stop sequence on a pool thread. Clearing groupRunning under metaDataLock waits
        /// for any frame being processed and makes later frames return early, before readers and
        /// controllers are stopped.
        /// </summary>
        public Task StopAsync()
        {
            return Task.Run(() =>
            {
                Log.Info("Stopping group \"" + this.controlGroup.Name + "\"...");

                lock (this.metaDataLock)
                {
                    this.groupRunning = false;
                    this.groupStopping = true;
                }
                
                // Within this block the order matters: the status event reports GroupStopped
                // first, readers and controllers are told to stop, and only after their tasks
                // finish are handlers removed and collections cleared.
                lock(this.stopLock)
                {
                    // Because groupStopping is already true, this event marks each active camera
                    // and the radar as GroupStopped and sets the group status to Unknown.
                    this.FireGroupChangedEvent();

                    if (this.radarMetadataReader != null)
                    {
                        this.radarMetadataReader.Stop();
                    }

                    foreach (var keyValue in this.ptzMetadataReaderDictionary)
                    {
                        keyValue.Value.Stop();
                    }
                    
                    foreach (var keyValue in this.ptzControllerDictionary)
                    {
                        keyValue.Value.Stop();
                    }

                    // Blocks until every recorded task has finished, including the Start task
                    // itself if it is still running.
                    Task.WaitAll(this.runTasks.ToArray());

                    lock (this.spinLock)
                    {
                        this.PtzCameras.Clear();
                        this.PtzTrackingCameras.Clear();
                    }

                    // Handlers are detached only after the tasks have ended, so device state
                    // changes during shutdown still reach FireGroupChangedEvent.
                    foreach (var keyValue in this.ptzControllerDictionary)
                    {
                        keyValue.Value.OnPtzChangedTrackingState -= this.OnDeviceStateChanged;
                    }

                    if (this.radarMetadataReader != null)
                    {
                        this.radarMetadataReader.OnRadarMetadata -= this.OnRadarMetadata;
                        this.radarMetadataReader.OnDeviceStateChanged -= this.OnDeviceStateChanged;
                        this.radarMetadataReader.OnPropertyStateChanged -= this.OnPropertyStateChanged;
                    }

                    lock (this.spinLock)
                    {
                        this.ptzMetadataReaderDictionary.Clear();
                        this.ptzControllerDictionary.Clear();
                    }
                }

                // Cleared after the block so that later status events no longer report
                // GroupStopped.
                this.groupStopping = false;

                Log.Info("Group " + this.controlGroup.Name + " is stopped");
            });
        }

        /// <summary>
        /// Starts the group on a background task and records the continuation in runTasks, so that
        /// waiting on it covers both the start work and its error handling.
        /// </summary>
        public void Start()
        {
            this.runTasks.Add(Task.Run(() =>
            {
                Log.Info("Starting group " + this.controlGroup.Name + "...");
                
                // Resets the flags and per-frame collections so that a restarted group begins with
                // no objects, no alarm and no interference.
                this.groupError = false;
                this.groupStopping = false;

                this.AnalyticsObjects = new List<AnalyticsObject>();
                this.PreviousAnalyticsObjects = new List<AnalyticsObject>();
                this.isRadarAlarmHigh = false;
                this.hasRadarInterference = false;

                // Without an active schedule, tracking is treated as on schedule. With one, the
                // value stays as it is (null until a schedule event has been handled), and
                // ShouldTrackObjects blocks tracking while it is null.
                if (!this.controlGroup.UseSchedule || this.controlGroup.Schedule == null)
                {
                    this.isOffSchedule = false;
                }
                
                this.map = this.controlGroup.Map;

                // Start camera tasks.
                foreach (var camera in this.controlGroup.CameraList)
                {
                    // Camera starts are not awaited here; each one adds its own reader and
                    // controller tasks to runTasks as it reaches them.
                    this.StartPtzCameraAsync(camera).Track(TrackerFactory.Instance, "Start Ptz Camera");
                }

                // Start radar tasks.
                if (this.controlGroup.RadarList.Any())
                {
                    // Only the first radar in the list is used; the custom-map conversion and the
                    // configuration check in OnRadarMetadata also read the first entry.
                    this.RunRadar(this.controlGroup.RadarList.First());
                }
                
                this.stoppedRadarMetadataReader.Set();
                this.groupRunning = true;
            }).ContinueWith(a =>
            {
                // A fault marks groupError, which takes top priority in FireGroupChangedEvent, so
                // the next status event reports Error.
                if (a.IsFaulted)
                {
                    this.groupError = true;

                    if (a.Exception?.InnerException is TimeoutException)
                    {
                        Log.Error("Timeout in Group Task");
                    }
                    else
                    {
                        TrackerFactory.Instance.TrackError("Group Run Task Failed", a.Exception?.InnerException);
                    }
                }
            }));
        }

        public bool IsRunning()
        {
            return this.groupRunning;
        }

        /// <summary>
        /// Sends the full status first, then a second event that carries every stored property
        /// state, so a new listener can rebuild the whole picture.
        /// </summary>
        public void RefreshStates()
        {
            this.FireGroupChangedEvent();

            lock(this.spinLock)
            {
                var groupEvent = new StateChangedArgs(this.ControlGroupId)
                {
                    ControlGroupStatus = this.ControlGroupStatus,
                    PropertyStates = this.propertyStates.Values.ToList()
                };

                this.OnGroupStateChanged?.Invoke(this, groupEvent);
            }
        }

        /// <summary>
        /// Reports removal directly, without computing device states.
        /// </summary>
        public void NotifyGroupRemoved()
        {
            var groupEvent = new StateChangedArgs(this.ControlGroupId)
            {
                ControlGroupStatus = ControlGroupStatus.GroupRemoved
            };
            this.OnGroupStateChanged?.Invoke(this, groupEvent);
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Only the reset event and the radar reader are released here; PTZ readers and controllers
        /// are stopped and dropped in StopAsync.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            this.stoppedRadarMetadataReader.Dispose();
            this.radarMetadataReader?.Dispose();
        }

        /// <summary>
        /// Chooses the radar source from the debug settings: playback when simulation is on and a
        /// file is named, a simulator when simulation is on without a file, otherwise the live
        /// reader.
        /// </summary>
        private void RunRadar(TrackerUnit radar)
        {
            // Disposes any reader left over from a previous Start before it is replaced.
            this.radarMetadataReader?.Dispose();

            if (UserSettings.Parameters.DebugParameters.SimulationParameters.Enable)
            {
                if (!string.IsNullOrWhiteSpace(UserSettings.Parameters.DebugParameters.SimulationParameters.SimulationFile))
                {
                    this.radarMetadataReader = new RadarMetadataPlayback(radar, UserSettings.Parameters.DebugParameters.SimulationParameters.SimulationFile);
                }
                else
                {
                    this.radarMetadataReader = new RadarMetadataSimulator(radar);
                }
            }
            else
            {
                this.radarMetadataReader = new RadarMetadataReader(radar);
            }

            // Handlers are attached before Run so that the first frames and state changes are not
            // missed.
            this.radarMetadataReader.OnRadarMetadata += this.OnRadarMetadata;
            this.radarMetadataReader.OnDeviceStateChanged += this.OnDeviceStateChanged;
            this.radarMetadataReader.OnPropertyStateChanged += this.OnPropertyStateChanged;
            this.radarMetadataReader.Run();
        }

        /// <summary>
        /// Adds the camera to PtzCameras in every case, so it appears in status events even if it
        /// never tracks.
        /// </summary>
        private async Task StartPtzCameraAsync(TrackerUnit trackerUnit)
        {
            var camera = new PtzCamera(trackerUnit);

            lock (this.spinLock)
            {
                this.PtzCameras.Add(camera);
            }

            // Only units that are out of maintenance, enabled and PTZ-capable get a reader. The
            // other cases show up in FireGroupChangedEvent as Maintenance, PtzUnsupported or
            // Disabled.
            if (!trackerUnit.IsMaintenance && trackerUnit.Enabled && trackerUnit.IsPtzSupported)
            {
                var initPtzReader = this.InitPtzReaderAsync(camera);
                // Recorded before awaiting, so StopAsync also waits for initialization that is
                // still in progress.
                this.runTasks.Add(initPtzReader);

                if (await initPtzReader)
                {
                    // Runs only after a successful init. On failure the reader stays in the
                    // dictionary, and its reported status still counts in FireGroupChangedEvent.
                    this.runTasks.Add(this.RunPtzReaderAsync(this.ptzMetadataReaderDictionary[camera]));

                    // A controller, and so a place among the tracking cameras, is created only for
                    // configured units, and only when PTZ control is not disabled in the debug
                    // settings.
                    if (camera.TrackerUnit.IsConfigured && !UserSettings.Parameters.DebugParameters.DisablePtzControl)
                    {
                        this.InitPtzController(camera);
                        this.runTasks.Add(this.RunPtzControllerAsync(this.ptzControllerDictionary[camera]));
                    }
                }
            }
            else
            {
                // Published right away, because these cameras have no reader whose state changes
                // would trigger an event.
                this.FireGroupChangedEvent();
            }
        }

        /// <summary>
        /// Registers the reader before InitAsync runs, so status events can already query its
        /// device status; the result says whether the reader can be run.
        /// </summary>
        private async Task<bool> InitPtzReaderAsync(PtzCamera camera)
        {
            var ptzMetadataReader = new PtzMetadataReader(camera);
            lock (this.spinLock)
            {
                this.ptzMetadataReaderDictionary.Add(camera, ptzMetadataReader);
            }

            ptzMetadataReader.OnPtzDeviceStateChanged += this.OnDeviceStateChanged;
            ptzMetadataReader.OnPtzStateChanged += this.OnPtzStateChanged;

            return await ptzMetadataReader.InitAsync();
        }

        /// <summary>
        /// Takes metaDataLock before spinLock so that a frame handler iterating PtzTrackingCameras
        /// never sees a camera without its controller.
        /// </summary>
        private void InitPtzController(PtzCamera camera)
        {
            lock (this.metaDataLock)
            {
                lock (this.spinLock)
                {
                    this.PtzTrackingCameras.Add(camera);

                    var ptzController = new PtzController(camera);
                    ptzController.OnPtzChangedTrackingState += this.OnDeviceStateChanged;
                    this.ptzControllerDictionary.Add(camera, ptzController);
                }
            }
        }

        /// <summary>
        /// Start runs on a pool thread; the log line and Delete follow its return, so this task
        /// ends only after the reader has finished.
        /// </summary>
        private Task RunPtzReaderAsync(PtzMetadataReader ptzMetadataReader)
        {
            return Task.Run(() =>
            {
                ptzMetadataReader.Start();
                Log.Info("PTZ metadata reader stopped");
                ptzMetadataReader.Delete();
            });
        }

        /// <summary>
        /// This task ends when the controller's Run returns, which StopAsync waits for after
        /// calling Stop.
        /// </summary>
        private Task RunPtzControllerAsync(PtzController ptzController)
        {
            return Task.Run(() =>
            {
                ptzController.Run();
                Log.Info("PTZ controller stopped");
            });
        }

        private void OnDeviceStateChanged(object sender, EventArgs e)
        {
            this.FireGroupChangedEvent();
        }

        /// <summary>
        /// Stores the property under its id, replacing any earlier value, and sends an event that
        /// carries only this one property with the current group status.
        /// </summary>
        private void OnPropertyStateChanged(object sender, PropertyStateEventArgs propertyState)
        {
            lock(this.spinLock)
            {
                this.propertyStates[propertyState.Id] = propertyState;

                var groupEvent = new StateChangedArgs(this.ControlGroupId)
                {
                    ControlGroupStatus = this.ControlGroupStatus,
                    PropertyStates = { propertyState }
                };

                this.OnGroupStateChanged?.Invoke(this, groupEvent);
            }
        }

        /// <summary>
        /// Passes a camera's new PTZ position to its controller; cameras without a controller are
        /// ignored.
        /// </summary>
        private void OnPtzStateChanged(object sender, PtzStateChangedEventArgs e)
        {
            if (this.ptzControllerDictionary.TryGetValue(e.Camera, out PtzController ptzController))
            {
                ptzController.UpdateCurrentPtzPosition(e.Camera.PtzState);
            }
        }

        /// <summary>
        /// Recomputes the group status from each camera, the radar and the schedule, alarm and
        /// error flags, then raises one event that lists a state for each device found.
        /// </summary>
        private void FireGroupChangedEvent()
        {
            lock(this.spinLock)
            {
                var isDeviceError = false;
                var isTrackingPtz = false;
                var isPtzControllerTracking = false;
                var isRadarPlaybackEof = false;
                var isPtzUnsupported = false;
                var isPtzNotEnabled = false;
                var groupEvent = new StateChangedArgs(this.ControlGroupId);

                // The first matching condition decides a camera's entry: maintenance, then no PTZ
                // support, then group stopping, then disabled, and only then its live reader and
                // controller state.
                foreach (var ptzCamera in this.PtzCameras)
                {
                    if (ptzCamera.TrackerUnit.IsMaintenance)
                    {
                        groupEvent.DeviceStates.Add(new DeviceState(
                            ptzCamera.TrackerUnit.Device.SerialNumber,
                            DeviceStatus.Maintenance));
                    }
                    else if (!ptzCamera.TrackerUnit.IsPtzSupported)
                    {
                        groupEvent.DeviceStates.Add(new DeviceState(
                            ptzCamera.TrackerUnit.Device.SerialNumber,
                            DeviceStatus.PtzUnsupported));
                    }
                    else if (this.groupStopping)
                    {
                        groupEvent.DeviceStates.Add(new DeviceState(
                            ptzCamera.TrackerUnit.Device.SerialNumber,
                            DeviceStatus.GroupStopped));
                    }
                    else if (!ptzCamera.TrackerUnit.Enabled)
                    {
                        groupEvent.DeviceStates.Add(new DeviceState(
                            ptzCamera.TrackerUnit.Device.SerialNumber,
                            DeviceStatus.Disabled));
                    }
                    else
                    {
                        // A camera with neither a reader nor a controller entry adds no device
                        // state at all.
                        DeviceState deviceState = null;

                        if (this.ptzMetadataReaderDictionary.ContainsKey(ptzCamera))
                        {
                            deviceState = this.ptzMetadataReaderDictionary[ptzCamera].GetPtzDeviceStatus();

                            if ((deviceState.Status == DeviceStatus.CommunicationTimeout) ||
                                (deviceState.Status == DeviceStatus.AuthenticationIssue) ||
                                (deviceState.Status == DeviceStatus.Error))
                            {
                                isDeviceError = true;
                            }
                            else if (deviceState.Status == DeviceStatus.Tracking)
                            {
                                isTrackingPtz = true;
                            }
                        }

                        // A controller error replaces the reader's state with Error, and any one
                        // controller that is tracking is enough to set isPtzControllerTracking.
                        if (this.ptzControllerDictionary.ContainsKey(ptzCamera))
                        {
                            if (this.ptzControllerDictionary[ptzCamera].IsError)
                            {
                                deviceState = new DeviceState(ptzCamera.TrackerUnit.Device.SerialNumber, DeviceStatus.Error);

                                if (!isDeviceError)
                                {
                                    isDeviceError = this.ptzControllerDictionary[ptzCamera].IsError;
                                }
                            }

                            if (!isPtzControllerTracking)
                            {
                                isPtzControllerTracking = this.ptzControllerDictionary[ptzCamera].IsTracking;
                            }
                        }

                        if (deviceState != null)
                        {
                            groupEvent.DeviceStates.Add(deviceState);
                        }
                    }
                }

                // Radar states
                if (this.radarMetadataReader != null)
                {
                    // The stopping state overrides the radar's own state. Interference is reported
                    // only when the radar is not already in an authentication or timeout state,
                    // which take precedence.
                    var radarDeviceState = this.radarMetadataReader.DeviceState;
                    if (this.groupStopping)
                    {
                        groupEvent.DeviceStates.Add(new DeviceState(
                            this.controlGroup.RadarList.FirstOrDefault()?.Device.SerialNumber,
                            DeviceStatus.GroupStopped));
                    }
                    else if (this.hasRadarInterference &&
                             radarDeviceState.Status != DeviceStatus.AuthenticationIssue &&
                             radarDeviceState.Status != DeviceStatus.CommunicationTimeout)
                    {
                        groupEvent.DeviceStates.Add(new DeviceState(
                            this.controlGroup.RadarList.FirstOrDefault()?.Device.SerialNumber,
                            DeviceStatus.RadarInterference));
                    }
                    else
                    {
                        groupEvent.DeviceStates.Add(radarDeviceState);
                    }

                    // Interference always counts as a device error, even when the radar's own
                    // entry shows a timeout or authentication issue.
                    if (radarDeviceState.Status == DeviceStatus.CommunicationTimeout ||
                        radarDeviceState.Status == DeviceStatus.AuthenticationIssue ||
                        radarDeviceState.Status == DeviceStatus.Error || 
                        this.hasRadarInterference)
                    {
                        isDeviceError = true;
                    }
                    else if (radarDeviceState.Status == DeviceStatus.PlaybackEof)
                    {
                        isRadarPlaybackEof = true;
                    }
                    else if (radarDeviceState.Status == DeviceStatus.NotEnabled)
                    {
                        isPtzNotEnabled = true;
                    }
                    else if (radarDeviceState.Status == DeviceStatus.Tracking)
                    {
                        // A tracking radar is read against the schedule: unknown gives NotEnabled,
                        // off schedule gives PtzUnsupported, and on schedule lets tracking count.
                        if (this.isOffSchedule == null)
                        {
                            isPtzNotEnabled = true;
                        }
                        else if (this.isOffSchedule.Value)
                        {
                            isPtzUnsupported = true;
                        }
                        else
                        {
                            isTrackingPtz = true;
                        }
                    }
                }

                // Determine state prioritization
                if (this.groupError)
                {
                    // The first true condition in this chain wins. For example, a tracking radar
                    // on schedule with no error and no controller tracking gives Blocked, and the
                    // same case with a tracking controller gives Tracking.
                    this.ControlGroupStatus = ControlGroupStatus.Error;
                }
                else if (this.groupStopping)
                {
                    this.ControlGroupStatus = ControlGroupStatus.Unknown;
                }
                else if (isPtzNotEnabled)
                {
                    this.ControlGroupStatus = ControlGroupStatus.NotEnabled;
                }
                else if (isPtzUnsupported)
                {
                    this.ControlGroupStatus = ControlGroupStatus.PtzUnsupported;
                }
                else if (isDeviceError)
                {
                    this.ControlGroupStatus = ControlGroupStatus.Error;
                }
                else if (isRadarPlaybackEof)
                {
                    this.ControlGroupStatus = ControlGroupStatus.RadarPlaybackEof;
                }
                else if (!isTrackingPtz)
                {
                    this.ControlGroupStatus = ControlGroupStatus.Unknown;
                }
                else if (isPtzControllerTracking)
                {
                    this.ControlGroupStatus = ControlGroupStatus.Tracking;
                }
                else
                {
                    this.ControlGroupStatus = ControlGroupStatus.Blocked;
                }

                groupEvent.ControlGroupStatus = this.ControlGroupStatus;

                // Notify state changed
                this.OnGroupStateChanged?.Invoke(this, groupEvent);
            }
        }

        /// <summary>
        /// Returns false only when the event has no data items. An active item sets the alarm high
        /// when its value equals "1" and low otherwise, and without that item the alarm stays
        /// unchanged.
        /// </summary>
        private bool UpdateRadarAlarmState(SimpleEvent simpleEvent)
        {
            var messageContent = simpleEvent?.Data?.Items;

            if (messageContent == null)
            {
                return false;
            }

            var alarmItem = messageContent.FirstOrDefault(i => i.Name.Equals("active"));

            if (alarmItem != null)
            {
                this.isRadarAlarmHigh = alarmItem.Value.Equals("1");
            }

            return true;
        }

        /// <summary>
        /// Applies only to events whose first source item equals the schedule id. An active value
        /// of "1" means the schedule is active, and InverseSchedule flips what that means for
        /// tracking.
        /// </summary>
        private bool UpdateScheduleState(SimpleEvent simpleEvent, Schedule schedule)
        {
            var source = simpleEvent?.Source?.Items?[0].Value;

            if (source == null || !source.Equals(schedule.Id))
            {
                return false;
            }

            var messageContent = simpleEvent.Data?.Items;

            if (messageContent == null)
            {
                return false;
            }
            
            var scheduleItem = messageContent.FirstOrDefault(i => i.Name.Equals("active"));
            var isScheduleActive = false;

            if (scheduleItem != null)
            {
                isScheduleActive = scheduleItem.Value.Equals("1");
            }

            // Example: an active schedule gives isOffSchedule false (tracking on), but with
            // InverseSchedule the same event gives true (tracking off).
            if (this.controlGroup.InverseSchedule)
            {
                this.isOffSchedule = isScheduleActive;
            }
            else
            {
                this.isOffSchedule = !isScheduleActive;
            }

            Log.Info("Schedule \"{0}\" is {1} for group \"{2}\" (turn tracking {3})",
                schedule, isScheduleActive ? "ACTIVE" : "INACTIVE", this.controlGroup.Name, this.isOffSchedule.Value ? "OFF" : "ON");

            return true;
        }

        /// <summary>
        /// Returns true only when the flag changed. The flag is rewritten only when the reason item
        /// equals "1"; it becomes true when the disruption item also equals "1", and false
        /// otherwise.
        /// </summary>
        private bool UpdateInterference(SimpleEvent simpleEvent)
        {
            var previousState = this.hasRadarInterference;
            var messageContent = simpleEvent?.Data?.Items;

            if (messageContent == null)
            {
                return false;
            }

            var reasonItem = messageContent.FirstOrDefault(i => i.Name.Equals(ReasonString));

            if (reasonItem != null && reasonItem.Value.Equals(ReasonCodeOneString))
            {
                var disruptionItem = messageContent.FirstOrDefault(i => i.Name.Equals(DisruptionPropertyString));
                this.hasRadarInterference = disruptionItem?.Value?.Equals(ReasonCodeOneString) == true;
            }

            return this.hasRadarInterference != previousState;
        }

        /// <summary>
        /// Deserializes the notification payload into a SimpleEvent; malformed XML raises an
        /// exception from XmlSerializer.
        /// </summary>
        private SimpleEvent GetSimpleEvent(NotificationMessage notificationMessage)
        {
            var serializer = new XmlSerializer(typeof(SimpleEvent));

            return (SimpleEvent)serializer.Deserialize(notificationMessage.Message.CreateReader());
        }

        /// <summary>
        /// Handles every radar callback under metaDataLock. Frames that arrive while the group is
        /// not running, or before the first radar is configured, are dropped.
        /// </summary>
        private void OnRadarMetadata(object sender, MetadataEventArgs e)
        {
            lock (this.metaDataLock)
            {
                if (!this.groupRunning)
                {
                    return;
                }

                if (!this.controlGroup.RadarList.First().IsConfigured)
                {
                    return;
                }

                if (e.MetadataStream.VideoAnalytics != null)
                {
                    this.HandleVideoAnalytics(e.MetadataStream.VideoAnalytics);

                    // Manual targets are appended after conversion, so each frame re-adds them
                    // with their current locations.
                    if (this.ManualTargets.Count > 0)
                    {
                        this.ManualTargets.ForEach(mt =>
                            this.AnalyticsObjects.Add(new AnalyticsObject(
                                mt.Id,
                                mt.Location,
                                ClassType.Security)));
                    }

                    // Runs only for analytics frames; event messages change flags and may trigger
                    // tracking from HandleEvent.
                    this.UpdateTrackingState();
                }
                else if (e.MetadataStream.Event?.NotificationMessage != null)
                {
                    this.HandleEvent(e.MetadataStream.Event.NotificationMessage);
                }
            }
        }
        
        /// <summary>
        /// Converts a frame into analytics objects, replacing AnalyticsObjects with a new list and
        /// passing the filter areas taken from the latest property state, which may be null.
        /// </summary>
        private void HandleVideoAnalytics(VideoAnalytics videoAnalytics)
        {
            var filterAreas = (IList<FilterArea>)this.GetProperty("FilterAreas");

            // The native-map conversion is used for native maps and for every simulation;
            // otherwise objects are placed on the custom map through the first radar.
            if (this.controlGroup.IsNativeMap || UserSettings.Parameters.DebugParameters.SimulationParameters.Enable)
            {
                this.AnalyticsObjects = this.objectAnalyticsService.GetAnalyticsObjectsToNativeMap(
                    videoAnalytics,
                    this.map,
                    this.crosslineObjects,
                    filterAreas).ToList();
            }
            else
            {
                this.AnalyticsObjects = this.objectAnalyticsService.GetAnalyticsObjectsToCustomMap(
                    videoAnalytics,
                    this.controlGroup.RadarList.First(),
                    this.map,
                    this.crosslineObjects,
                    filterAreas).ToList();
            }
        }

        /// <summary>
        /// Routes event messages by topic substring: motion alarms (line crossings first),
        /// recurring schedule intervals and radar hardware failures.
        /// </summary>
        private void HandleEvent(NotificationMessage notificationMessage)
        {
            if (notificationMessage.Topic.Contains("tnsaxis:RadarSource/MotionAlarm"))
            {
                if (notificationMessage.Topic.Contains(LinesCrossed))
                {
                    Log.Debug("Crossline Radar event: {0}", notificationMessage.Topic);
                    // Any line crossing raises the alarm, so OnlyTrackOnAlarm groups start
                    // tracking as well.
                    this.isRadarAlarmHigh = true;
                    var simpleEvent = this.GetSimpleEvent(notificationMessage);
                    var objectId = simpleEvent.Data.Items.FirstOrDefault(i => i.Name.StartsWith(ObjectTrackId))?.Value;

                    if (objectId != null)
                    {
                        // Ids are compared as strings against the current frame's objects. A match
                        // is flagged for tracking even outside its zones, and its id is kept in
                        // crosslineObjects.
                        var analyticsObject = this.AnalyticsObjects.FirstOrDefault(o => o.ObjectId.ToString() == objectId);

                        if (analyticsObject != null)
                        {
                            Log.Debug("Object {0} crossed lines", analyticsObject.ObjectId);
                            analyticsObject.TriggeredLineCrossing = true;
                            this.crosslineObjects.Add(analyticsObject.ObjectId);
                        }

                        // Tracking is recomputed whenever an id was present, even if no current
                        // object matched it.
                        this.UpdateTrackingState();
                    }
                }
                else
                {
                    // For alarm events, tracking is recomputed only when the group tracks on alarm
                    // and the alarm state actually flipped.
                    var previousAlarmState = this.isRadarAlarmHigh;

                    if (this.UpdateRadarAlarmState(this.GetSimpleEvent(notificationMessage)) &&
                        this.controlGroup.OnlyTrackOnAlarm &&
                        this.isRadarAlarmHigh != previousAlarmState)
                    {
                        Log.Info("Radar alarm is {0} for group \"{1}\"",
                            this.isRadarAlarmHigh ? "HIGH" : "LOW", this.controlGroup.Name);
                        this.UpdateTrackingState();
                    }
                }
            }
            else if (notificationMessage.Topic.Contains("tns1:UserAlarm/tnsaxis:Recurring/Interval"))
            {
                // Schedule events are ignored unless the group uses a schedule that is set; a
                // matching event only republishes status, and the next frame picks up the new
                // tracking gate.
                if (this.controlGroup.UseSchedule &&
                    this.controlGroup.Schedule != null &&
                    this.UpdateScheduleState(this.GetSimpleEvent(notificationMessage), this.controlGroup.Schedule))
                {
                    this.FireGroupChangedEvent();
                }
            }
            else if (notificationMessage.Topic.Contains("tns1:Device/tnsaxis:HardwareFailure/RadarFailure"))
            {
                // Status is republished only when interference appears or clears, not on repeated
                // reports.
                if (this.UpdateInterference(this.GetSimpleEvent(notificationMessage)))
                {
                    if (this.hasRadarInterference)
                    {
                        Log.Info("Radar interference DETECTED for group " + this.controlGroup.Name);
                    }
                    else
                    {
                        Log.Info("No radar interference for group " + this.controlGroup.Name);
                    }

                    this.FireGroupChangedEvent();
                }
            }
        }

        /// <summary>
        /// Merges the current frame with the previous one, shares the result out across tracking
        /// cameras, then pushes targets to the controllers and sends telemetry.
        /// </summary>
        private void UpdateTrackingState()
        {
            // Previous ghost
            foreach (var item in this.PreviousAnalyticsObjects.Where(item =>
                item.IsGhost &&
                item.GetRemoveGhostTimer() > TimeSpan.FromMilliseconds(UserSettings.Parameters.GhostObjectTimeoutMs)).ToList())
            {
                // Ghosts older than the configured timeout are dropped, together with their
                // line-crossing ids.
                this.PreviousAnalyticsObjects.Remove(item);
                this.crosslineObjects.Remove(item.ObjectId);
            }

            // Add previous objects.
            foreach (var previousAnalyticsObject in this.PreviousAnalyticsObjects.Where(p => this.AnalyticsObjects.All(p2 => p2.ObjectId != p.ObjectId)))
            {
                // Objects missing from this frame are carried over as ghosts, so a camera does not
                // lose a target during a brief dropout.
                this.AnalyticsObjects.Add(previousAnalyticsObject);

                if (!previousAnalyticsObject.IsGhost)
                {
                    previousAnalyticsObject.IsGhost = true;
                }
            }

            // Update timers
            foreach (var objectItem in this.AnalyticsObjects)
            {
                // Update timer if already exist from previous frame.
                var previousAnalyticsObject = this.PreviousAnalyticsObjects.FirstOrDefault(item => item.ObjectId == objectItem.ObjectId);
                if (previousAnalyticsObject != null)
                {
                    // TrackedMeter carries over from the previous frame by matching ObjectId.
                    objectItem.TrackedMeter = previousAnalyticsObject.TrackedMeter;
                }
            }

            // From here on both properties refer to the same list, until HandleVideoAnalytics
            // assigns a new one.
            this.PreviousAnalyticsObjects = this.AnalyticsObjects;
            // Ids are collected afresh each frame, and each camera sees the ids already claimed by
            // the cameras before it in list order.
            this.alreadyTrackedObjects.Clear();

            foreach (var camera in this.PtzTrackingCameras)
            {
                this.UpdateTrackingStateForCamera(camera);
            }

            this.UpdatePtzStates();
            this.SendTelemetryData();
        }

        /// <summary>
        /// Picks the objects one camera may follow and hands them, together with the ids already
        /// claimed, to the analytics service; the ids it returns are added for later cameras.
        /// </summary>
        private void UpdateTrackingStateForCamera(PtzCamera camera)
        {
            // Per-camera tracking parameters override the global ones when the unit defines them.
            var trackingParameters = UserSettings.Parameters.TrackingParameters;
            if (camera.TrackerUnit?.TrackingSettings?.TrackingParameters != null)
            {
                trackingParameters = camera.TrackerUnit?.TrackingSettings?.TrackingParameters;
            }

            // Clear no target objects
            this.AnalyticsObjects.RemoveAll(item => item.ObjectId == -1);

            // Without a current PTZ position the camera is skipped, and it claims no ids.
            var ptzState = this.ptzControllerDictionary[camera].GetCurrentPtzPosition();
            var maxFieldAngle = this.ptzControllerDictionary[camera].GetMaxFieldAngle();
            if (ptzState != null)
            {
                var analyticsObjects = new List<AnalyticsObject>();
                
                // Security objects, such as manual targets, bypass the schedule, alarm, class and
                // zone checks. Other objects are tracked only when ShouldTrackObjects allows it,
                // and otherwise the list stays empty.
                if (this.AnalyticsObjects.Any(a => a.Type == ClassType.Security))
                {
                    // Track Security objects only
                    analyticsObjects = this.AnalyticsObjects.Where(a => a.Type == ClassType.Security).ToList();
                }
                else if (this.ShouldTrackObjects())
                {
                    // Time and alarm state is ok, track other objects
                    analyticsObjects = this.AnalyticsObjects.Where(item => !item.IsExcluded).Where(
                        item => this.IsIncludedClassType(item, camera.TrackerUnit.TrackingSettings)).Where(
                        item => this.IsIncludedZone(item, camera.TrackerUnit.TrackingSettings) || item.TriggeredLineCrossing).ToList();
                }
                
                var newTargets = this.objectAnalyticsService.UpdateTrackingCamera(
                    this.map,
                    analyticsObjects,
                    camera,
                    ptzState,
                    this.alreadyTrackedObjects,
                    trackingParameters,
                    maxFieldAngle);

                if (newTargets != null)
                {
                    // Builds a new list rather than appending, so the list passed to this camera's
                    // call is not changed afterward.
                    this.alreadyTrackedObjects = this.alreadyTrackedObjects.Concat(newTargets).ToList();
                }
            }
        }

        /// <summary>
        /// Sends each tracking camera its target, or tells it there is none. NewTarget is cleared
        /// after sending, so the controller gets it as new only once.
        /// </summary>
        private void UpdatePtzStates()
        {
            foreach (var camera in this.PtzTrackingCameras)
            {
                if (camera.TrackingObjectsIdList.Count != 0)
                {
                    this.ptzControllerDictionary[camera].UpdatePtzTarget(
                        camera.TargetPan,
                        camera.TargetTilt,
                        camera.TargetFov,
                        camera.NewTarget);

                    camera.NewTarget = false;
                }
                else
                {
                    this.ptzControllerDictionary[camera].NoTarget();
                }
            }
        }

        /// <summary>
        /// Sends copies of both lists, so later changes to the lists do not affect the event; the
        /// objects in them are still shared.
        /// </summary>
        private void SendTelemetryData()
        {
            var groupEvent = new TelemetryEventArgs(this.ControlGroupId)
            {
                AnalyticsObjectList = this.AnalyticsObjects.ToList(),
                PtzCameraList = this.PtzCameras.ToList()
            };

            this.OnGroupTelemetryData?.Invoke(this, groupEvent);
        }

        /// <summary>
        /// Returns the stored value for the property id, or null when no state with that id has
        /// been received yet.
        /// </summary>
        private object GetProperty(string id)
        {
            if (this.propertyStates.TryGetValue(id, out PropertyStateEventArgs property))
            {
                return property.Value;
            }

            return null;
        }

        /// <summary>
        /// Tracking needs a known on-schedule state and, for OnlyTrackOnAlarm groups, a high alarm.
        /// For example, isOffSchedule false with the alarm low gives false only when
        /// OnlyTrackOnAlarm is set.
        /// </summary>
        private bool ShouldTrackObjects()
        {
            if (!this.isOffSchedule.HasValue || this.isOffSchedule.Value)
            {
                return false;
            }

            if (this.controlGroup.OnlyTrackOnAlarm && !this.isRadarAlarmHigh)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Without scenario use every object qualifies. With a single scenario the object must list
        /// that scenario's id among its zones, and otherwise any zone is enough.
        /// </summary>
        private bool IsIncludedZone(AnalyticsObject analyticsObject, TrackingSettings settings)
        {
            if (settings != null && settings.UseScenario)
            {
                if (settings.OnlyOneScenario)
                {
                    return analyticsObject.IncludeZoneIdList.Any(id => id == settings.Scenario.Id);
                }

                return analyticsObject.IncludeZoneIdList.Any();
            }

            return true;
        }

        /// <summary>
        /// With class filters on, humans need the Human filter and faces or licence plates need
        /// FaceAndLicensePlate.
        /// </summary>
        private bool IsIncludedClassType(AnalyticsObject analyticsObject, TrackingSettings settings)
        {
            if (settings == null || !settings.UseObjectClassFilters)
            {
                return true;
            }

            if (analyticsObject.Type == ClassType.Human)
            {
                return settings.ObjectClassFilterSet.Any(t => t == ObjectClassFilter.Human);
            }

            if (analyticsObject.Type == ClassType.Face || analyticsObject.Type == ClassType.LicensePlate)
            {
                return settings.ObjectClassFilterSet.Any(t => t == ObjectClassFilter.FaceAndLicensePlate);
            }

            // Every other class type is judged by the Vehicle filter.
            return settings.ObjectClassFilterSet.Any(t => t == ObjectClassFilter.Vehicle);
        }
    }
}
