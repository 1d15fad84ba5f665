/*
 * Owns the service's control groups. It loads the configuration, or an empty one when the file is
 * absent, starts each group that has at least one radar, and relays the groups' state and
 * telemetry to the communication service. Requests from the communication listener drive the rest.
 * A refresh stops a group, reloads the configuration from file and restarts the group or reports
 * it removed. A state refresh goes to every group. Set-value requests keep a keyed set of server
 * values with optional expiry and push the current manual targets into the matching group.
 * controlGroupDictionaryLock guards the group dictionary and valueSet; a separate static lock
 * guards the per-camera mutex table.
 */
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Service.Communication;
using Telvonex.RadarTracker.Tracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConfigurationService = Telvonex.RadarTracker.Configuration.ConfigurationService;

namespace Telvonex.RadarService.ControlGroup
{
    public class ServiceControlGroupManager
    {

        Configuration configuration;

        ConfigurationService radarConfigurationService = new ConfigurationService();

        Dictionary<Guid, ServiceControlGroup> controlGroupDictionary = new Dictionary<Guid, ServiceControlGroup>();

        static object cameraMutexDictionaryLock = new object();
        /// <summary>
        /// This table is static, so it is shared by every manager instance in the process and keyed
        /// by camera serial number.
        /// </summary>
        static Dictionary<string, Mutex> cameraMutexDictionary = new Dictionary<string, Mutex>();

        /// <summary>
        /// Server values keyed by request id; a null value in a set request removes the entry.
        /// </summary>
        Dictionary<string, ServerValue> valueSet = new Dictionary<string, ServerValue>();

        IServiceCommunication communicationService = new ServiceCommunication();

        /// <summary>
        /// Guid.Empty means telemetry from every group is forwarded.
        /// </summary>
        Guid telemetryFilter = Guid.Empty;

        object spinLock = new object();

        object controlGroupDictionaryLock = new object();

        public ServiceControlGroupManager()
        {
            Log.Info("Service Control Group Manager starting...");

            if (!File.Exists(UserSettings.Parameters.ConfigurationFile))
            {
                configuration = new Configuration();
            }
            else
            {
                configuration = radarConfigurationService.LoadConfigurationFromXML(UserSettings.Parameters.ConfigurationFile);
            }

            communicationService.RegisterListener();
            communicationService.OnTelemetryFilterChanged += CommunicationService_OnTelemetryFilterChanged;
            communicationService.OnRefreshGroup += CommunicationService_OnRefreshGroup;
            communicationService.OnRefreshStates += CommunicationService_OnRefreshStates;
            communicationService.OnSetValue += CommunicationService_OnSetValue;

            // Groups with no radars are not started, but they still count in GetMetrics.
            foreach (var cg in configuration.ControlGroups.Where(c => c.RadarList.Count > 0))
            {
                StartControlGroup(cg);
            }
        }

        /// <summary>
        /// Any existing entry is disposed and replaced by a new mutex that the calling thread owns
        /// at creation.
        /// </summary>
        public static void ForceGetCamera(string serialNumber)
        {
            lock (cameraMutexDictionaryLock)
            {
                if (cameraMutexDictionary.ContainsKey(serialNumber))
                {
                    cameraMutexDictionary[serialNumber].Dispose();
                    cameraMutexDictionary.Remove(serialNumber);
                }

                cameraMutexDictionary.Add(serialNumber, new Mutex(true));
            }
        }

        public static void ForceReleaseCamera(string serialNumber)
        {
            lock (cameraMutexDictionaryLock)
            {
                if (cameraMutexDictionary.ContainsKey(serialNumber))
                {
                    cameraMutexDictionary[serialNumber].Dispose();
                    cameraMutexDictionary.Remove(serialNumber);
                }
            }
        }

        public static void ReleaseCamera(string serialNumber)
        {
            lock (cameraMutexDictionaryLock)
            {
                // WaitOne(0) succeeds only when the calling thread owns the mutex or nobody holds
                // it, so a camera held from another thread is left in place.
                if (cameraMutexDictionary.ContainsKey(serialNumber) && cameraMutexDictionary[serialNumber].WaitOne(0))
                {
                    cameraMutexDictionary[serialNumber].ReleaseMutex();
                    cameraMutexDictionary.Remove(serialNumber);
                }
            }
        }

        /// <summary>
        /// A missing entry is created as a mutex owned by the calling thread, so the first caller
        /// for a serial number gets true.
        /// </summary>
        public static bool IsCameraMine(string serialNumber)
        {
            lock (cameraMutexDictionaryLock)
            {
                if (!cameraMutexDictionary.ContainsKey(serialNumber))
                {
                    cameraMutexDictionary.Add(serialNumber, new Mutex(true));
                }

                return cameraMutexDictionary[serialNumber].WaitOne(0);
            }
        }

        public Dictionary<string, double> GetMetrics()
        {
            var metrics = new Dictionary<string, double>();

            try
            {
                // These counts cover every configured group, whether or not it was started.
                metrics.Add("RadarCount", configuration.ControlGroups.SelectMany(t => t.RadarList).Count());
                metrics.Add("CameraCount", configuration.ControlGroups.SelectMany(t => t.CameraList).Count());
            }
            catch (Exception ex)
            {
                TrackerFactory.Instance.TrackError("Get Metrics Failed", ex);
            }

            return metrics;
        }

        public void Stop()
        {
            Log.Info("Service Control Group Manager stopping...");

            var stoppingTasks = new List<Task>();

            // Stop tasks are collected under the lock but waited on outside it, so the dictionary
            // lock is not held while the groups shut down.
            lock (controlGroupDictionaryLock)
            {
                foreach (var kv in controlGroupDictionary)
                {
                    stoppingTasks.Add(kv.Value.StopAsync());
                }
            }

            Task.WaitAll(stoppingTasks.ToArray());
            communicationService.UnRegisterListener();
            communicationService.OnTelemetryFilterChanged -= CommunicationService_OnTelemetryFilterChanged;
            communicationService.OnRefreshGroup -= CommunicationService_OnRefreshGroup;
            communicationService.OnRefreshStates -= CommunicationService_OnRefreshStates;
            communicationService.OnSetValue -= CommunicationService_OnSetValue;
            Log.Debug("Service Control Group Manager STOPPED");
        }

        private void StartControlGroup(RadarTracker.Configuration.ControlGroup group)
        {
            Log.Info("Start control group: \"" + group.Name + "\"");

            ServiceControlGroup serviceGroup = null;
            lock (controlGroupDictionaryLock)
            {
                // A duplicate group Id is logged and ignored; the existing instance keeps running.
                if (controlGroupDictionary.ContainsKey(group.Id))
                {
                    Log.Error("Control group already started.");
                    return;
                }

                serviceGroup = new ServiceControlGroup(group);
                serviceGroup.OnGroupStateChanged += OnGroupStateChanged;
                serviceGroup.OnGroupTelemetryData += OnGroupTelemetryData;
                // The group is marked Starting and registered before Start runs outside the lock,
                // so its early state events pass the dictionary check in OnGroupStateChanged.
                serviceGroup.ControlGroupStatus = ControlGroupStatus.Starting;
                controlGroupDictionary.Add(group.Id, serviceGroup);
            }

            serviceGroup.Start();
        }

        private void OnGroupStateChanged(object sender, StateChangedArgs e)
        {
            lock (spinLock)
            {
                // Once a refresh has removed a group from the dictionary, its state events are
                // suppressed; only the GroupRemoved notice still goes out.
                if (controlGroupDictionary.ContainsKey(e.ControlGroupId) || e.ControlGroupStatus == ControlGroupStatus.GroupRemoved)
                {
                    communicationService.SendStatusInfo(e);
                }
            }
        }

        private void OnGroupTelemetryData(object sender, TelemetryEventArgs e)
        {
            lock (spinLock)
            {
                if (telemetryFilter == e.ControlGroupId || telemetryFilter == Guid.Empty)
                {
                    communicationService.SendTelemetryData(e);
                }
            }
        }

        private void CommunicationService_OnTelemetryFilterChanged(object sender, RadarTracker.Service.Communication.GroupUpdateEventArgs e)
        {
            telemetryFilter = e.Id;
        }

        private void CommunicationService_OnRefreshGroup(object sender, RadarTracker.Service.Communication.GroupUpdateEventArgs e)
        {
            ServiceControlGroup group = null;

            lock (controlGroupDictionaryLock)
            {
                // A known group that is not running makes the refresh a no-op. An unknown Id
                // leaves group null, so the refresh goes on to load the configuration and may
                // start it as a new group.
                if (controlGroupDictionary.TryGetValue(e.Id, out group))
                {
                    if (group.IsRunning())
                    {
                        controlGroupDictionary.Remove(e.Id);
                    }
                    else
                    {
                        return;
                    }
                }
            }

            Log.Debug("Refresh Control Group");

            Task.Run(() =>
            {
                if (group != null)
                {
                    // The old group is fully stopped before the configuration is reloaded and a
                    // replacement with the same Id is started.
                    group.StopAsync().Wait();
                }

                configuration = radarConfigurationService.LoadConfigurationFromXML(UserSettings.Parameters.ConfigurationFile);

                if (configuration.ControlGroups.Where(item => item.Id == e.Id).Count() > 0)
                {
                    RadarTracker.Configuration.ControlGroup cg = configuration.ControlGroups.Where(item => item.Id == e.Id).First();
                    if (cg != null)
                    {
                        // Maintenance flags from the reloaded configuration claim or release each
                        // camera before the group starts.
                        foreach (var cam in cg.CameraList)
                        {
                            if (cam.IsMaintenance)
                            {
                                ForceGetCamera(cam.Device.SerialNumber);
                            }
                            else
                            {
                                ForceReleaseCamera(cam.Device.SerialNumber);
                            }
                        }
                        StartControlGroup(cg);
                    }
                }
                else if (group != null)
                {
                    group.NotifyGroupRemoved();
                }

                GC.Collect();
            }).Track(TrackerFactory.Instance, "Refresh Group");
        }

        private void CommunicationService_OnRefreshStates(object sender, EventArgs e)
        {
            lock (controlGroupDictionaryLock)
            {
                foreach (var kv in controlGroupDictionary)
                {
                    kv.Value.RefreshStates();
                }
            }
        }

        private void CommunicationService_OnSetValue(object sender, RadarTracker.Service.Communication.SetValueHandlerArgs args)
        {
            try
            {
                lock (controlGroupDictionaryLock)
                {
                    SetValue(args.Id, args.Value);
                }
            }
            catch (Exception ex)
            {
                TrackerFactory.Instance.TrackError("Set Server Value Failed", ex);
                Log.Error("Failed to set server value (ID: " + args.Id + ")", ex);
            }
        }

        /// <summary>
        /// A null value removes the id and refreshes with the old value, so its group gets a target
        /// list without it. A non-null value is timestamped, stored and may get an expiry check
        /// scheduled.
        /// </summary>
        private void SetValue(string id, ServerValue value)
        {
            ServerValue currentValue = null;
            if (value == null)
            {
                if (!valueSet.ContainsKey(id))
                {
                    return;
                }

                currentValue = valueSet[id];
                valueSet.Remove(id);
            }
            else
            {
                currentValue = value;
                currentValue.SetTimestamp();

                // Spans of int.MaxValue milliseconds (about 24.8 days) or more are treated as
                // never expiring, because Task.Delay does not accept such a long delay.
                if (value.TimeToExpire.TotalMilliseconds < int.MaxValue)
                {
                    Task.Delay(value.TimeToExpire).ContinueWith((Task a) =>
                    {
                        lock (controlGroupDictionaryLock)
                        {
                            // The expiry check runs again under the lock and removes the id only
                            // if the stored value has expired, so a newer value under the same id
                            // that has not yet expired is kept.
                            if (valueSet.ContainsKey(id) && valueSet[id].HasExpired)
                            {
                                SetValue(id, null);
                            }
                        }
                    });
                }

                valueSet[id] = value;
            }

            RefreshValueStates(currentValue);
        }

        private void RefreshValueStates(ServerValue updatedValue)
        {
            // Only Target values affect groups. Each change rebuilds the whole ManualTargets list
            // for the target's group from every stored Target with that group's Id.
            if (updatedValue is Target target)
            {
                // This nested lock works because Monitor locks are re-entrant, and SetValue is
                // already called under controlGroupDictionaryLock.
                lock (controlGroupDictionaryLock)
                {
                    if (controlGroupDictionary.TryGetValue(target.ControlGroupId, out ServiceControlGroup serviceControlGroup))
                    {
                        serviceControlGroup.ManualTargets = valueSet.Values.OfType<Target>().Where(t => t.ControlGroupId == target.ControlGroupId).ToList();
                    }
                }
            }
        }
    }
}
