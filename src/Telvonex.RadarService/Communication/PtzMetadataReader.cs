/*
 * Keeps a PTZ camera's position state in step with the status metadata stream the camera sends,
 * and reports the link's health as device status events. InitAsync comes first: it builds
 * credentialsUri and credentials, then retries camera setup until it succeeds, fails hard or is
 * cancelled. Start builds a MediaParser from those credentials and blocks its thread in a loop on
 * an AutoResetEvent, reconnecting whenever the parser is in Error. Parser callbacks update the
 * shared ptzDeviceState and signal that event. Stop cancels the shared token source, which also
 * signals it so Start can tear the parser down.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat;
using Telvonex.RadarTracker.Network;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;
using Telvonex.RadarTracker.Util;
using Telvonex.RadarService.Service;
namespace Telvonex.RadarService.Communication
{
    public sealed class PtzMetadataReader : IGenericService, IDisposable
    {
        public event EventHandler<DeviceStateEventArgs> OnPtzDeviceStateChanged;

        public event EventHandler<PtzStateChangedEventArgs> OnPtzStateChanged;

        /// <summary>
        /// Passed with credentialsUri to ICredentials.GetCredential to choose which stored
        /// credential applies.
        /// </summary>
        private const string AuthenticationType = "DIGEST";
        private const int ReconnectTimerInSeconds = 30;             // How long to wait for reconnect attempts.
        /// <summary>
        /// Poll interval while Start waits for a failed connection to stop being busy.
        /// </summary>
        private const int WaitTimeoutInMs = 20;
        private readonly IDeviceService deviceService;
        /// <summary>
        /// Set by parser errors, SetErrorState and cancellation; each Set wakes one WaitOne in
        /// Start.
        /// </summary>
        private readonly AutoResetEvent eventHandleForMediaParser;  // Need a wait handle that can be used to cover all possible exit paths.
        private readonly IMetadataService metadataService;
        /// <summary>
        /// One mutable state object shared by every path; events carry a snapshot of its Id and
        /// Status, not the object.
        /// </summary>
        private readonly DeviceState ptzDeviceState;
        private readonly IPtzStateService ptzStateService;
        private readonly ITrackerUnitService trackerUnitService;
        /// <summary>
        /// Resolved by TryGetCredentials; Start reads UserName and Password from it, so it has to
        /// be set before Start.
        /// </summary>
        private NetworkCredential credentials;
        /// <summary>
        /// Built in InitAsync from host and the HTTPS or HTTP port; TryGetCredentials depends on it
        /// being set.
        /// </summary>
        private Uri credentialsUri;
        /// <summary>
        /// Created once by whichever of InitAsync or Start runs first, then shared by both.
        /// </summary>
        private CancellationTokenSource linkedStartAndStopCts;      // Signals if the service is stopped, i.e. stop calling the OnParsXXX methods and shut down connections.
        /// <summary>
        /// Null until Start runs and again after Start finishes; RefreshDeviceState does nothing
        /// while it is null.
        /// </summary>
        private MediaParser mediaParser;
        /// <summary>
        /// Replaced wholesale by Reload, so handlers read the current camera through this field.
        /// </summary>
        private PtzCamera ptzCamera;

        /// <summary>
        /// Only creates the helper services and the wait handle; no connection is made. The device
        /// state starts as Initialized, keyed by the device serial number.
        /// </summary>
        public PtzMetadataReader(PtzCamera camera)
        {
            ptzCamera = camera;
            metadataService = new MetadataService();
            trackerUnitService = new TrackerUnitService();
            deviceService = new DeviceService();
            ptzStateService = new PtzStateService();
            eventHandleForMediaParser = new AutoResetEvent(false);
            mediaParser = null;
            ptzDeviceState = new DeviceState(camera.TrackerUnit.Device.SerialNumber, DeviceStatus.Initialized);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Blocks the calling thread until the shared token is cancelled, reconnecting the parser
        /// after each error.
        /// </summary>
        public void Start(CancellationToken ct)
        {
            Log.Info("Start PTZ metadata reader " + ptzCamera.TrackerUnit.Device.Host);
            try
            {
                // If InitAsync already ran, its token source is kept and ct is not linked.
                CreateLinkedCancellationTokenSourceIfNeeded(ct);

                mediaParser = new MediaParser(credentials.UserName, credentials.Password)
                                    {
                                        AllowUntrustedCertificates = UserSettings.Parameters.AllowUntrustedCertificates
                                    };
                // Both handlers are removed again after the loop, before the parser is aborted and
                // disposed.
                mediaParser.OnStateChanged += MediaParser_OnStateChanged;
                mediaParser.OnMetaSample += MediaParser_OnMetaSample;

                var ptzcamUri = trackerUnitService.GetPtzStatusUrl(ptzCamera.TrackerUnit);

                Log.Debug("Connecting PTZ metadata reader " + ptzCamera.TrackerUnit.Device.Host);
                mediaParser.BeginConnection(ptzcamUri.AbsoluteUri);

                // Each pass waits for a signal; a signal while the parser is not in Error just
                // loops back to waiting.
                while (!linkedStartAndStopCts.IsCancellationRequested)
                {
                    eventHandleForMediaParser.WaitOne();                      // Wait for something to happen.

                    if (mediaParser.State == ParserState.Error)
                    {
                        // Waits in 20 ms steps until the failed connection is no longer busy, so
                        // BeginConnection is not called on a busy parser.
                        while (mediaParser.IsConnectionBusy())
                        {
                            eventHandleForMediaParser.WaitOne(WaitTimeoutInMs);
                        }

                        // Cancellation also sets the wait handle, so this check keeps a stop
                        // request from triggering a reconnect.
                        if (!linkedStartAndStopCts.IsCancellationRequested)
                        {
                            // Clearing the state tells subscribers the camera position is unknown
                            // while disconnected.
                            ptzCamera.PtzState = null;
                            OnPtzStateChanged?.Invoke(this, new PtzStateChangedEventArgs(ptzCamera));

                            // Wait before reconnect.
                            eventHandleForMediaParser.WaitOne(TimeSpan.FromSeconds(ReconnectTimerInSeconds));

                            // The 30 s wait above returns early if the handle is set again, so the
                            // reconnect can come sooner.
                            Log.Info("Reconnect to PTZ " + ptzCamera.TrackerUnit.Device.Host);
                            mediaParser.BeginConnection(ptzcamUri.AbsoluteUri);
                        }
                    }
                }

                // Unsubscribing first means state changes raised while aborting no longer reach
                // RefreshDeviceState or OnMetaSample.
                mediaParser.OnStateChanged -= MediaParser_OnStateChanged;
                mediaParser.OnMetaSample -= MediaParser_OnMetaSample;

                mediaParser.AbortConnection();
                mediaParser.Dispose();
                mediaParser = null;
            }
            catch (ThreadAbortException)
            {
                Log.Info("Connection aborted");
            }
            catch (Exception)
            {
                // Any other failure ends Start with UnexpectedError reported; nothing here
                // schedules a reconnect.
                Log.Error("Error connecting to PTZ " + ptzCamera.TrackerUnit.Device.Host);

                ptzDeviceState.Status = DeviceStatus.UnexpectedError;
                OnPtzDeviceStateChanged?.Invoke(this, new DeviceStateEventArgs(ptzDeviceState.Id, ptzDeviceState.Status));
            }
        }

        public void Stop()
        {
            // The token registration made in CreateLinkedCancellationTokenSourceIfNeeded sets the
            // wait handle, waking Start's loop so it exits.
            linkedStartAndStopCts.Cancel();

            Log.Info("Removed PTZ metadata reader " + ptzCamera.TrackerUnit.Device.Host);
            Log.Info("Stopping PTZ metadata reader " + ptzCamera.TrackerUnit.Device.Host);
        }

        /// <summary>
        /// Resolves credentials and prepares the camera; the returned task yields false on any
        /// failure, after the device status has been reported.
        /// </summary>
        public Task<bool> InitAsync(CancellationToken ct)
        {
            // Created before Task.Run because its token is passed to Task.Run below; if that token
            // is already cancelled, the task is cancelled without running.
            CreateLinkedCancellationTokenSourceIfNeeded(ct);

            return Task.Run(async () =>
            {
                Log.Info("Init PTZ metadata reader " + ptzCamera.TrackerUnit.Device.Host);

                ptzDeviceState.Status = DeviceStatus.Connecting;
                OnPtzDeviceStateChanged?.Invoke(this, new DeviceStateEventArgs(ptzDeviceState.Id, ptzDeviceState.Status));

                try
                {
                    if (ptzCamera.TrackerUnit.Device.SecurityOptions.HasFlag(SecurityFlags.Https))
                    {
                        credentialsUri = new Uri(string.Format("https://{0}:{1}", ptzCamera.TrackerUnit.Device.Host,
                            ptzCamera.TrackerUnit.Device.HttpsPort.ToString()));
                    }
                    else
                    {
                        credentialsUri = new Uri(string.Format("http://{0}:{1}", ptzCamera.TrackerUnit.Device.Host,
                            ptzCamera.TrackerUnit.Device.HttpPort.ToString()));
                    }

                    // Viewer falls into the default branch of TryGetCredentials, the device's own
                    // credentials.
                    TryGetCredentials(AccountType.Viewer, out credentials);

                    // A missing user name is turned into an exception so the general catch below
                    // reports UnexpectedError and returns false.
                    if (credentials?.UserName == null)
                    {
                        throw new Exception("PTZ user = null  " + ptzCamera.TrackerUnit.Device.Host);
                    }
                }
                catch (CryptographicException)
                {
                    // Credential decryption failures count as AccessDenied; credentials is
                    // replaced with an empty NetworkCredential so the field is not left null.
                    Log.Error("Could not get credentials from PTZ. " + ptzCamera.TrackerUnit.Device.Host);

                    ptzDeviceState.Status = DeviceStatus.AccessDenied;

                    credentials = new NetworkCredential();

                    OnPtzDeviceStateChanged?.Invoke(this, new DeviceStateEventArgs(ptzDeviceState.Id, ptzDeviceState.Status));

                    return false;
                }
                catch (Exception e)
                {
                    TrackerFactory.Instance.TrackError("PTZ Init Error", e);

                    Log.Error("Unexpected error for PTZ " + ptzCamera.TrackerUnit.Device.Host + ".", e);

                    ptzDeviceState.Status = DeviceStatus.UnexpectedError;
                    OnPtzDeviceStateChanged?.Invoke(this, new DeviceStateEventArgs(ptzDeviceState.Id, ptzDeviceState.Status));

                    return false;
                }
 
                // Call camera and check/retrieve PTZ capabilities.
                // The method will try to eatablish a conncetion with the camera.
                var connectionResult = await EstablishConnectionAsync(() => InitCameraAsync(linkedStartAndStopCts.Token), linkedStartAndStopCts.Token).ConfigureAwait(false);

                // The status was already set inside EstablishConnectionAsync; the auth and trust
                // branches there raise no event, so this call reports them. After cancellation the
                // status is still Connecting and that is raised again.
                if (connectionResult.Result == false)
                {
                    OnPtzDeviceStateChanged?.Invoke(this, new DeviceStateEventArgs(ptzDeviceState.Id, ptzDeviceState.Status));
                    return false;
                }

                return true;
            }, linkedStartAndStopCts.Token);
        }

        /// <summary>
        /// Swaps in new unit settings and, if a parser exists, points it at the new status URL; a
        /// null unit is ignored.
        /// </summary>
        public void Reload(TrackerUnit updatedTrackerUnit)
        {
            if(updatedTrackerUnit == null)
            {
                return;
            }
            // The new camera keeps the PtzInfo fetched or defaulted by InitCameraAsync.
            updatedTrackerUnit.PtzInfo = ptzCamera.TrackerUnit.PtzInfo;

            ptzCamera = new PtzCamera(updatedTrackerUnit);
            if (mediaParser != null)
            {            
                // Credentials are looked up again with the credentialsUri built in InitAsync.
                TryGetCredentials(AccountType.Viewer, out credentials);
                mediaParser.AllowUntrustedCertificates = UserSettings.Parameters.AllowUntrustedCertificates;

                // The connection is aborted only when the credentials differ from the parser's;
                // BeginConnection below runs either way.
                if (credentials != null && !credentials.Equals(mediaParser.Credentials))
                {
                    mediaParser.Credentials = credentials;
                    mediaParser.AbortConnection();
                }
            
                try
                {
                    mediaParser.BeginConnection(trackerUnitService.GetPtzStatusUrl(ptzCamera.TrackerUnit).AbsoluteUri);
                }
                catch (Exception e)
                {
                    // A failed reconnect is only logged; the device state is refreshed below
                    // regardless.
                    Log.Error("When trying to reconnect ptz metadata reader it failed to connect with error: " + e.Message);                
                }
            }

            Log.Info("Updated configuration for ptz camera.");

            // Re-raises the status that matches the parser's current state for the new camera.
            RefreshDeviceState(ptzCamera);
        }

        /// <summary>
        /// Disposes the token source through the helper, then the wait handle and the parser, which
        /// is set to null.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            CancellationTokenHandler.DisposeCancellationTokenSource(ref linkedStartAndStopCts);

            eventHandleForMediaParser?.Dispose();
            mediaParser?.Dispose();
            mediaParser = null;
        }

        /// <summary>
        /// Result is true only when deviceCall completes; AccessDenied is true only for
        /// authentication or authorization failures. Example: two ConnectionExceptions then success
        /// gives two ConnectionFailed events, about 60 s of waiting, and (true, false).
        /// </summary>
        private async Task<(bool Result, bool AccessDenied)> EstablishConnectionAsync(Func<Task> deviceCall, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await deviceCall().ConfigureAwait(false);
                    return (true, false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation inside the device call stops at once without changing the
                    // status.
                    return (false, false);
                }
                catch (AuthenticationException)
                {
                    Log.Error("AuthenticationException getting credentials from PTZ " + ptzCamera.TrackerUnit.Device.Host);

                    // Status is set without an event; the caller raises it.
                    ptzDeviceState.Status = DeviceStatus.AccessDenied;
                    return (false, true);
                }
                catch (AuthorizationException)
                {
                    Log.Error("AuthorizationException getting credentials from PTZ " + ptzCamera.TrackerUnit.Device.Host);

                    ptzDeviceState.Status = DeviceStatus.AccessDenied;
                    return (false, true);
                }
                catch (TrustException)
                {
                    Log.Error("Certificate trust exception for " + ptzCamera.TrackerUnit.Device.Host);
                    // Certificate trust failures are not retried, since retrying would meet the
                    // same certificate.
                    ptzDeviceState.Status = DeviceStatus.ConnectionFailed;

                    return (false, false);
                }
                catch (ConnectionException)
                {
                    Log.Error("Error connecting to PTZ, try reconnect  ConnectionException " + ptzCamera.TrackerUnit.Device.Host);
                    ptzDeviceState.Status = DeviceStatus.ConnectionFailed;

                    // This is the only branch that falls through to the delay and tries again.
                    OnPtzDeviceStateChanged?.Invoke(this, new DeviceStateEventArgs(ptzDeviceState.Id, ptzDeviceState.Status));
                }
                catch (Exception e)
                {
                    TrackerFactory.Instance.TrackError("PTZ Connection Error", e);
                
                    Log.Error("Unexpected error connecting " + ptzCamera.TrackerUnit.Device.Host, e);

                    ptzDeviceState.Status = DeviceStatus.UnexpectedError;
                    OnPtzDeviceStateChanged?.Invoke(this, new DeviceStateEventArgs(ptzDeviceState.Id, ptzDeviceState.Status));
                    return (false, false);
                }

                try
                {
                    // Cancelling during the 30 s wait leaves the loop and returns (false, false).
                    await Task.Delay(TimeSpan.FromSeconds(ReconnectTimerInSeconds), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            Log.Debug("Cancel PTZ requested " + ptzCamera.TrackerUnit.Device.Host);
            return (false, false);
        }

        /// <summary>
        /// Passes the current camera, which Reload may have replaced since the parser was created.
        /// </summary>
        private void MediaParser_OnStateChanged(object sender, EventArgs e)
        {
            RefreshDeviceState(ptzCamera);
        }

        /// <summary>
        /// Maps the parser's state to a device status and raises it; does nothing before Start
        /// creates a parser.
        /// </summary>
        private void RefreshDeviceState(PtzCamera camera)
        {
            if (mediaParser == null)
            {
                return;
            }

            switch (mediaParser.State)
            {
                case ParserState.Error:
                    {
                        Log.Info("PTZ state error connecting  " + camera.TrackerUnit.Device.Host);
                        
                        // The parser's own access flag decides whether the failure is reported as
                        // AccessDenied or ConnectionFailed.
                        ptzDeviceState.Status = mediaParser.IsAccessDenied ? DeviceStatus.AccessDenied : DeviceStatus.ConnectionFailed;

                        // Wakes Start's loop, which sees Error and schedules a reconnect.
                        eventHandleForMediaParser.Set();        // Ask to be restarted if IsConnected

                        // Falls into the shared branch so the new status is raised.
                        goto case ParserState.Initialized;
                    }

                case ParserState.Running:
                    {
                        // Acts only when coming from Connecting or ConnectionFailed; Running again
                        // while already Connected raises nothing.
                        if (ptzDeviceState.Status == DeviceStatus.Connecting || 
                            ptzDeviceState.Status == DeviceStatus.ConnectionFailed)
                        {
                            HandlePtzDeviceState(camera);
                            // A fresh PtzState replaces the null one Start set on error, before
                            // any sample arrives.
                            camera.PtzState = new PtzState();

                            if (camera.TrackerUnit.IsConfigured)
                            {
                                OnPtzStateChanged?.Invoke(this, new PtzStateChangedEventArgs(camera));
                            }
                        }
                        break;
                    }

                case ParserState.Idle:
                    {
                        // Idle maps to Disconnected, then the shared branch raises it.
                        ptzDeviceState.Status = DeviceStatus.Disconnected;
                        goto case ParserState.Initialized;
                    }
                    
                case ParserState.Initialized:
                case ParserState.Connected:
                case ParserState.Aborting:
                    {
                        // These states keep the current status and only re-raise it.
                        OnPtzDeviceStateChanged?.Invoke(this, new DeviceStateEventArgs(ptzDeviceState.Id, ptzDeviceState.Status));
                        break;
                    }

                default:
                    {
                        // Reached only for a value outside the declared ParserState members.
                        throw new ArgumentOutOfRangeException();
                    }
            }
        }

        /// <summary>
        /// Runs for each metadata sample: marks the device connected, parses the XML and merges its
        /// PTZ message into the camera state.
        /// </summary>
        private void MediaParser_OnMetaSample(object sender, MetadataSampleEventArgs e)
        {
            try
            {
                HandlePtzDeviceState(ptzCamera);
                
                MetadataEventFormat metadataEventFormat;
                // An unparseable sample forces the parser into Error through SetErrorState, which
                // makes Start reconnect.
                if (!metadataService.TryGetMetadataEventFormat(e.Data, out metadataEventFormat))
                {
                    Log.Error("Ptz MediaParser_OnMetaSample failed to parse xml event with error: " + e.Data);
                    
                    SetErrorState();
                }
                else
                {
                    // Merges the message into the existing state, which may be null after an
                    // error.
                    ptzCamera.PtzState = ptzStateService.UpdatePtzState(ptzCamera.PtzState, metadataEventFormat.PtzMessage);
                    
                    // Subscribers hear of position changes only for a configured unit with a known
                    // state.
                    if (ptzCamera.TrackerUnit.IsConfigured && ptzCamera.PtzState != null)
                    {
                        OnPtzStateChanged?.Invoke(this, new PtzStateChangedEventArgs(ptzCamera));
                    }
                }
            }
            catch (FieldOfViewException fieldOfViewException)
            {
                // Field of view failures go through the same error path as parse failures, logged
                // and tracked separately.
                Log.Error("Ptz MediaParser_OnMetaSample field of view error: " + fieldOfViewException.Message + 
                                        " with content: " + e.Data);
                TrackerFactory.Instance.TrackError("Ptz MediaParser_OnMetaSample Field of view Error", fieldOfViewException);

                SetErrorState();
            }
            catch (Exception ex)
            {
                Log.Error("Ptz MediaParser_OnMetaSample failed to serialize xml content with error: " + ex.Message +
                                        " with content: " + e.Data);
                TrackerFactory.Instance.TrackError("Ptz MediaParser_OnMetaSample Error", ex);
                
                SetErrorState();
            }
        }

        /// <summary>
        /// Only the token from the first call is linked; tokens passed to later calls are ignored.
        /// </summary>
        private void CreateLinkedCancellationTokenSourceIfNeeded(CancellationToken ct)
        {
            if (linkedStartAndStopCts != null)
            {
                return;
            }

            linkedStartAndStopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Cancelling the token sets the wait handle, so a Start blocked in WaitOne wakes and
            // sees the request.
            linkedStartAndStopCts.Token.Register(() => eventHandleForMediaParser.Set());
        }

        /// <summary>
        /// Operator and Administrator use the unit's operator account; every other type uses the
        /// device's default credentials.
        /// </summary>
        private bool TryGetCredentials(AccountType accountType, out NetworkCredential networkCredential)
        {
            ICredentials credentials;
            switch (accountType)
            {
                case AccountType.Operator:
                case AccountType.Administrator:
                    {
                        credentials = deviceService.GetCredentials(ptzCamera.TrackerUnit.Device, ptzCamera.TrackerUnit.OperatorAccount);

                        break;
                    }
                default:
                    {
                        credentials = deviceService.GetCredentials(ptzCamera.TrackerUnit.Device);

                        break;
                    }
            }

            // Needs credentialsUri from InitAsync; the result is null when no credential matches
            // the URI and DIGEST.
            networkCredential = credentials.GetCredential(credentialsUri, AuthenticationType);

            return networkCredential != null;
        }

        /// <summary>
        /// Marks the parser as failed so Start's loop, woken by Set, takes its reconnect path, and
        /// reports UnexpectedError.
        /// </summary>
        private void SetErrorState()
        {
            mediaParser.State = ParserState.Error;
            ptzDeviceState.Status = DeviceStatus.UnexpectedError;

            eventHandleForMediaParser.Set();
            OnPtzDeviceStateChanged?.Invoke(this, new DeviceStateEventArgs(ptzDeviceState.Id, ptzDeviceState.Status));
        }

        /// <summary>
        /// Promotes the status to Connected on the first sign of life and raises it; once
        /// Connected, later calls do nothing.
        /// </summary>
        private void HandlePtzDeviceState(PtzCamera camera)
        {
            if (ptzDeviceState.Status == DeviceStatus.Connected)
            {
                return;
            }

            // An unconfigured unit is reported as NotConfigured, even when access was denied;
            // because that isn't Connected, it is raised again on every sample.
            if (!camera.TrackerUnit.IsConfigured)
            {
                Log.Info($"PTZ not configured  {camera.TrackerUnit.Device.Host}  {camera.TrackerUnit.Id}");
                ptzDeviceState.Status = DeviceStatus.NotConfigured;
            }
            else
            {
                // A configured unit with AccessDenied keeps that status, and no event is raised.
                if (ptzDeviceState.Status == DeviceStatus.AccessDenied)
                {
                    Log.Info("If its a authentication error then the status shouldn't be changed.");
                    return;
                }

                Log.Info($"PTZ is in active state: {ptzDeviceState.Status}  {camera.TrackerUnit.Device.Host}");
                ptzDeviceState.Status = DeviceStatus.Connected;
            }

            OnPtzDeviceStateChanged?.Invoke(this, new DeviceStateEventArgs(ptzDeviceState.Id, ptzDeviceState.Status));
        }

        /// <summary>
        /// Fills in missing PTZ capabilities and writes the speed settings the tracker needs;
        /// exceptions propagate to EstablishConnectionAsync.
        /// </summary>
        private async Task InitCameraAsync(CancellationToken ct)
        {
            // Capabilities are fetched only when absent or when MaxFieldOfView is zero.
            if (ptzCamera.TrackerUnit.PtzInfo == null || ptzCamera.TrackerUnit.PtzInfo.MaxFieldOfView == 0)
            {
                try
                {
                    ptzCamera.TrackerUnit.PtzInfo = await trackerUnitService.GetPtzInfoAsync(ptzCamera.TrackerUnit, ct).ConfigureAwait(false);
                }
                catch (AggregateException aggregateEx)
                {
                    // Rethrows the inner exception with its stack trace so the typed catches in
                    // EstablishConnectionAsync, such as ConnectionException, can match it.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(aggregateEx.InnerException ?? aggregateEx).Throw();
                }
            }

            if (ptzCamera.TrackerUnit.PtzInfo.OnvifOpticalZoomLimit == 0)
            {
                ptzCamera.TrackerUnit.PtzInfo.OnvifOpticalZoomLimit = 0.5; // Default value for level 1.
            }
            // Adjustable zoom speed is always written; proportional speed is switched off only
            // when CanDisableProportionalSpeed is false.
            var ptzParameters = new Dictionary<string, string>
                                    {
                                        { @"PTZ.UserAdv.U1.AdjustableZoomSpeedEnabled", "true" },
                                    };

            if (!ptzCamera.TrackerUnit.PtzInfo.CanDisableProportionalSpeed)
            {
                ptzParameters.Add("PTZ.Various.V1.ProportionalSpeedEnabled", "false");
            }

            // A failed write is only logged, so the connection still counts as established.
            if (!deviceService.WriteParameters(ptzCamera.TrackerUnit.Device, ptzParameters, ct))
            {
                Log.Warn(@"Failed to configure PTZ settings");
            }
        }
    }
}
