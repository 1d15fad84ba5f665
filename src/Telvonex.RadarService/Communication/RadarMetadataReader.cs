/*
 * Streams a radar's analytics metadata through a MediaParser and re-raises parsed samples,
 * filter-area lists and device status as events tagged with the group id. Start blocks its calling
 * thread. It resolves credentials for an http or https base URI, creates the parser and starts a
 * background task that loads filter areas periodically, then loops and reconnects the parser
 * whenever it reports Error, until the linked token is cancelled. Two AutoResetEvents couple the
 * threads and cut waits short. Stop only cancels the token, and Reload swaps the unit and
 * credentials and reconnects.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarService.Service;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat;
using Telvonex.RadarTracker.Network;
using Telvonex.RadarTracker.Radar.Analytics;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;
using Telvonex.RadarTracker.Util;

namespace Telvonex.RadarService.Communication
{
    internal sealed class RadarMetadataReader : IRadarMetadata, IGenericService, IDisposable
    {
        /// <summary>
        /// Used by both Start and Reload when building the analytics URL, so every connection
        /// requests the same topic filter.
        /// </summary>
        private const string EventTopicFilter =
            "onvif:UserAlarm/telvonex:Recurring/Interval//.|telvonex:RadarSource/MotionAlarm//.|onvif:Device/telvonex:HardwareFailure/RadarFailure//.";

        /// <summary>
        /// Paired with credentialsUri to select the entry from the device's credential cache; Start
        /// and TryGetCredentials must use the same pair.
        /// </summary>
        private const string AuthenticationType = "DIGEST";
        private const string RadarFilterArea = "FilterAreas";
        /// <summary>
        /// The monitor task waits this long before each filter-area load, so the first load happens
        /// about 20 s after Start.
        /// </summary>
        private const int MonitorDelayInSeconds = 20;
        /// <summary>
        /// Pause before reconnecting a parser in Error state.
        /// </summary>
        private const int ShortReconnectTimerInSeconds = 3;
        /// <summary>
        /// Poll interval of the main loop while the parser is healthy, and the back-off after a
        /// ConnectionException while loading filters.
        /// </summary>
        private const int LongerReconnectTimerInSeconds = 15;
        private readonly IDeviceService deviceService;
        /// <summary>
        /// Blocks the monitor task after an authentication or authorization failure until Reload
        /// sees changed credentials or cancellation fires.
        /// </summary>
        private readonly AutoResetEvent eventHandleForAuthentication;
        /// <summary>
        /// Set by RefreshDeviceState on parser error and by cancellation, waking whichever thread
        /// is waiting on it; an AutoResetEvent releases only one waiter per Set.
        /// </summary>
        private readonly AutoResetEvent eventHandleForMediaParser;
        private readonly Guid groupId;
        private readonly IMetadataService metadataService;
        private readonly IRadarAnalyticsService radarAnalyticsService;
        private readonly ITrackerUnitService trackerUnitService;
        private NetworkCredential credentials;
        private Uri credentialsUri;
        private CancellationTokenSource linkedStartAndStopCts;
        private MediaParser mediaParser;
        private TrackerUnit radar;

        /// <summary>
        /// DeviceState starts as Initialized under the unit's serial number; nothing is published
        /// until Start runs.
        /// </summary>
        public RadarMetadataReader(TrackerUnit trackerUnit, Guid id)
        {
            radar = trackerUnit;
            groupId = id;
            deviceService = new DeviceService();
            eventHandleForAuthentication = new AutoResetEvent(false);
            eventHandleForMediaParser = new AutoResetEvent(false);
            radarAnalyticsService = new RadarAnalyticsService();
            trackerUnitService = new TrackerUnitService();
            metadataService = new MetadataService();
            DeviceState = new DeviceState(radar.Device.SerialNumber, DeviceStatus.Initialized);
        }

        public event EventHandler<DeviceStateGroupEventArgs> OnDeviceStateChanged;
        public event EventHandler<PropertyStateEventArgs> OnPropertyStateChanged;
        public event EventHandler<MetadataEventArgs> OnRadarMetadata;

        public DeviceState DeviceState { get; }

        public void Start(CancellationToken ct)
        {
            // Linked so that both the caller's token and Stop end the main loop and the monitor
            // task.
            linkedStartAndStopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Without this, cancellation would wait out the 15 s poll or block the monitor task
            // forever on the authentication event.
            linkedStartAndStopCts.Token.Register(() =>
            {
                // Kill switch in case the reader thread is busy
                eventHandleForAuthentication.Set();
                eventHandleForMediaParser.Set();
            });

            Log.Info("Start radar metadata reader " + radar.Device.Host);
            // Publishes the Initialized state before any connection attempt.
            OnDeviceStateChanged?.Invoke(this, new DeviceStateGroupEventArgs(groupId, DeviceState));
            try
            {
                if (!radar.Device.SecurityOptions.HasFlag(SecurityFlags.Https))
                {
                    credentialsUri = new Uri("http://" + radar.Device.Host + ":" + radar.Device.HttpPort);
                }
                else
                {
                    credentialsUri = new Uri("https://" + radar.Device.Host + ":" + radar.Device.HttpsPort);
                }

                var credentialCache = deviceService.GetCredentials(radar.Device);
                // A missing cache entry becomes an empty credential rather than null, so the
                // parser constructor below never reads a null credential.
                credentials = credentialCache.GetCredential(credentialsUri, AuthenticationType) ?? new NetworkCredential();
            }
            catch (CryptographicException)
            {
                Log.Error("Could not get credentials from radar. " + radar.Device.Host);
                credentials = new NetworkCredential();
                DeviceState.Status = DeviceStatus.CannotGetCredentialsFromRadar;
                OnDeviceStateChanged?.Invoke(this, new DeviceStateGroupEventArgs(groupId, DeviceState));
            }

            try
            {
                // A construction failure is logged and rethrown, ending Start before any handler
                // is wired.
                mediaParser = new MediaParser(credentials.UserName, credentials.Password)
                {
                    AllowUntrustedCertificates = UserSettings.Parameters.AllowUntrustedCertificates
                };
            }
            catch
            {
                Log.Error("Error creating MediaParser " + radar.Device.Host);
                throw;
            }

            // Handlers are attached before BeginConnection so the first state change is not
            // missed.
            mediaParser.OnStateChanged += MediaParser_OnStateChanged;
            mediaParser.OnMetaSample += MediaParser_OnMetaSample;

            try
            {
                // Starts the monitor task without awaiting it; it runs alongside the loop below.
                MonitorRadarDeviceAndLoadFilter(linkedStartAndStopCts.Token);
                // Computed once here and reused for every reconnect this loop makes.
                var url = trackerUnitService.GetAnalyticsUrl(radar, true, EventTopicFilter);
                mediaParser.BeginConnection(url.AbsoluteUri);

                // Main loop
                while (!linkedStartAndStopCts.IsCancellationRequested)
                {
                    // Any state other than Error, including Idle, counts as healthy here.
                    if (mediaParser.State != ParserState.Error)
                    {
                        // All is well - check again in a while
                        eventHandleForMediaParser.WaitOne(TimeSpan.FromSeconds(LongerReconnectTimerInSeconds));
                        continue;
                    }

                    // Parser went into error state - give it a bit more time to finish up the previous connection thread
                    while (mediaParser.IsConnectionBusy()) ;

                    // Checked again because the kill switch may have fired during the spin.
                    if (linkedStartAndStopCts.IsCancellationRequested)
                    {
                        break;
                    }

                    // Waits up to 3 s; a Set from cancellation or from RefreshDeviceState ends the
                    // wait early.
                    eventHandleForMediaParser.WaitOne(TimeSpan.FromSeconds(ShortReconnectTimerInSeconds));
                    Log.Debug("Try reconnect to radar " + radar.Device.Host);
                    mediaParser.BeginConnection(url.AbsoluteUri);
                }

                // Teardown runs only when the loop exits normally; on an exception the parser
                // stays for Dispose.
                mediaParser.OnStateChanged -= MediaParser_OnStateChanged;
                mediaParser.OnMetaSample -= MediaParser_OnMetaSample;
                mediaParser.Dispose();
                mediaParser = null;
            }
            catch
            {
                Log.Error("Error connecting radar metadata reader " + radar.Device.Host);
                throw;
            }
        }

        public void Stop()
        {
            Log.Info("Stopping radar metadata reader " + radar.Device.Host);
            // Only cancels; the thread running Start detaches and disposes the parser.
            CancellationTokenHandler.CancelRequest(ref linkedStartAndStopCts);
        }

        /// <summary>
        /// A null unit changes nothing but still republishes the state; with no live parser only
        /// the unit is replaced.
        /// </summary>
        public void Reload(TrackerUnit updatedTrackerUnit)
        {
            if (updatedTrackerUnit != null)
            {
                radar = updatedTrackerUnit;

                if (mediaParser != null)
                {
                    mediaParser.AllowUntrustedCertificates = UserSettings.Parameters.AllowUntrustedCertificates;
                    
                    // Acts only when the cache holds an entry for the URI chosen in Start and it
                    // differs from the parser's; it aborts the current connection and releases a
                    // monitor task blocked after an auth failure.
                    if (TryGetCredentials(out credentials) && !credentials.Equals(mediaParser.Credentials))
                    {
                        mediaParser.Credentials = credentials;
                        mediaParser.AbortConnection();
                        eventHandleForAuthentication.Set();
                    }

                    try
                    {
                        // Reconnects with the new unit's URL whether or not credentials changed;
                        // errors are logged, not thrown.
                        mediaParser.BeginConnection(trackerUnitService.GetAnalyticsUrl(radar, true, EventTopicFilter).AbsoluteUri);
                    }
                    catch (Exception e)
                    {
                        Log.Error("When trying to reconnect radar metadata reader it failed to connect with error: " + e.Message);
                    }
                }
            }

            RefreshDeviceState();
            Log.Info("Updated configuration for radar.");
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// With disposing false nothing is released.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            eventHandleForAuthentication?.Dispose();
            eventHandleForMediaParser?.Dispose();
            mediaParser?.Dispose();
            linkedStartAndStopCts?.Dispose();
        }

        /// <summary>
        /// Publishes the list as the read-only property FilterAreas; a null list is not published.
        /// </summary>
        private async Task LoadFilterAreasAsync(CancellationToken ct)
        {
            try
            {
                Log.Info("Connect to get active filters from radar. " + radar.Device.Host);
                var filterAreaList = await radarAnalyticsService.LoadFilterAreaListAsync(radar.Device, ct).ConfigureAwait(false);
                if (filterAreaList != null)
                {
                    var eventArgs = new PropertyStateEventArgs(RadarFilterArea, filterAreaList, PropertyStateType.ReadOnly, groupId);
                    OnPropertyStateChanged?.Invoke(this, eventArgs);
                    Log.Info("Received active filters from radar. " + radar.Device.Host);
                }
            }
            catch (AggregateException e)
            {
                // Rethrows the inner exception with its original stack so the typed catches in
                // RunLoadFilterAreaAsync can match it.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
            }
        }

        [SuppressMessage("Usage", "VSTHRD110:Observe result of async calls", Justification = "Legacy code")]
        private void MonitorRadarDeviceAndLoadFilter(CancellationToken ct)
        {
            // Each cycle waits 20 s and then loads; after an auth failure it parks on the
            // authentication event. Cancellation during Task.Delay throws and ends the task.
            Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(MonitorDelayInSeconds), ct).ConfigureAwait(false);
                    if (await RunLoadFilterAreaAsync(ct).ConfigureAwait(false))
                    {
                        eventHandleForAuthentication.WaitOne();
                    }
                }
            }, ct);
        }

        /// <summary>
        /// Returns true only for authentication or authorization failures, telling the caller to
        /// wait for new credentials. Success, cancellation, trust and not-found failures return
        /// false, so the caller's next cycle follows after 20 s.
        /// </summary>
        private async Task<bool> RunLoadFilterAreaAsync(CancellationToken ct)
        {
            var reconnect = true;
            while (!ct.IsCancellationRequested & reconnect)
            {
                try
                {
                    await LoadFilterAreasAsync(ct).ConfigureAwait(false);
                    // Success ends the retry loop.
                    reconnect = false;
                }
                catch (OperationCanceledException)
                {
                    // The caller's loop then sees the cancelled token and exits.
                    return false;
                }
                catch (AuthenticationException)
                {
                    Log.Error("AuthenticationException getting credentials from radar " + radar.Device.Host);
                    DeviceState.Status = DeviceStatus.CannotGetCredentialsFromRadar;
                    OnDeviceStateChanged?.Invoke(this, new DeviceStateGroupEventArgs(groupId, DeviceState));
                    return true;
                }
                catch (AuthorizationException)
                {
                    Log.Error("AuthorizationException getting credentials from radar " + radar.Device.Host);
                    DeviceState.Status = DeviceStatus.CannotGetCredentialsFromRadar;
                    OnDeviceStateChanged?.Invoke(this, new DeviceStateGroupEventArgs(groupId, DeviceState));
                    return true;
                }
                catch (TrustException)
                {
                    // No use in continuously connecting when this is the issue
                    Log.Error("Certificate trust exception for {0}", radar.Device.Host);
                    // Returning false means the next attempt comes only on the monitor's 20 s
                    // cycle.
                    DeviceState.Status = DeviceStatus.ConnectionException;
                    OnDeviceStateChanged?.Invoke(this, new DeviceStateGroupEventArgs(groupId, DeviceState));
                    return false;
                }
                catch (NotFoundException e)
                {
                    Log.Error("Error connecting to radar. {0}.", e.Message);
                    DeviceState.Status = DeviceStatus.NotFound;
                    OnDeviceStateChanged?.Invoke(this, new DeviceStateGroupEventArgs(groupId, DeviceState));
                    return false;
                }
                catch (WebException e)
                {
                    Log.Error("Error connecting to radar. {0}. Try reconnect {1}.", e.Message, radar.Device.Host);
                    DeviceState.Status = DeviceStatus.ConnectionException;
                    // No delay here, so the while loop retries at once.
                    OnDeviceStateChanged?.Invoke(this, new DeviceStateGroupEventArgs(groupId, DeviceState));
                }
                catch (ConnectionException e)
                {
                    Log.Error("Error connecting to radar. {0}. Try reconnect {1}.", e.Message, radar.Device.Host);
                    DeviceState.Status = DeviceStatus.ConnectionException;
                    OnDeviceStateChanged?.Invoke(this, new DeviceStateGroupEventArgs(groupId, DeviceState));
                    // Backs off up to 15 s before retrying; this shares the event with the main
                    // loop, so a single Set wakes only one of the two waiters.
                    eventHandleForMediaParser.WaitOne(TimeSpan.FromSeconds(LongerReconnectTimerInSeconds));
                }
            }

            return false;
        }

        /// <summary>
        /// Rereads the cache on each call using the URI fixed in Start; the out value is null when
        /// no entry exists.
        /// </summary>
        private bool TryGetCredentials(out NetworkCredential networkCredential)
        {
            var credentialCache = deviceService.GetCredentials(radar.Device);
            networkCredential = credentialCache.GetCredential(credentialsUri, AuthenticationType);

            return networkCredential != null;
        }

        private void RefreshDeviceState()
        {
            // Maps the parser state to a DeviceStatus. With no parser it returns without raising
            // an event.
            switch (mediaParser?.State)
            {
                case null:
                    {
                        return;
                    }

                case ParserState.Error:
                    {
                        Log.Info("Radar state error connecting " + radar.Device.Host);
                        // Access denied reports a credentials problem; any other error reports a
                        // connection problem.
                        DeviceState.Status = mediaParser.IsAccessDenied ? DeviceStatus.CannotGetCredentialsFromRadar : DeviceStatus.ConnectionException;
                        // Picks up credentials changed in the cache so the next reconnect uses
                        // them.
                        if (TryGetCredentials(out var networkCredential))
                        {
                            credentials = networkCredential;
                            mediaParser.Credentials = credentials;
                            Log.Warn("Radar updated credentials " + radar.Device.Host);
                        }

                        // Wakes the main loop's 15 s wait so it reconnects sooner.
                        eventHandleForMediaParser.Set();
                        break;
                    }

                case ParserState.Running:
                    {
                        Log.Info("Radar metadata parser running " + radar.Device.Host);
                        // A running parser on an unconfigured unit reports NotConfigured instead
                        // of Connected.
                        if (!radar.IsConfigured)
                        {
                            Log.Info("Radar not configured " + radar.Device.Host);
                            DeviceState.Status = DeviceStatus.NotConfigured;
                            break;
                        }

                        DeviceState.Status = DeviceStatus.Connected;
                        break;
                    }

                case ParserState.Idle:
                    {
                        DeviceState.Status = DeviceStatus.Idle;
                        break;
                    }

                // These transitional states keep the previous status but still republish it.
                case ParserState.Initialized:
                case ParserState.Connected:
                case ParserState.Aborting:
                    {
                        break;
                    }

                default:
                    // Any parser state not listed here throws.
                    throw new ArgumentOutOfRangeException();
            }

            // Raised for every non-null parser state, even when the status is unchanged.
            OnDeviceStateChanged?.Invoke(this, new DeviceStateGroupEventArgs(groupId, DeviceState));
        }

        private void MediaParser_OnStateChanged(object sender, EventArgs e)
        {
            // Every parser state change recomputes and publishes the status.
            RefreshDeviceState();
        }

        private void MediaParser_OnMetaSample(object sender, MetadataSampleEventArgs e)
        {
            // Samples the metadata service cannot parse are dropped without an event.
            if (metadataService.TryGetMetadataEventFormat(e.Data, out var metadataEventFormat))
            {
                OnRadarMetadata?.Invoke(this, new MetadataEventArgs(metadataEventFormat, groupId));
            }
        }
    }
}
