/*
 * Wraps a COM media parser so a caller can connect to a stream URL in the background, receive
 * metadata samples and follow connection state through OnStateChanged. BeginConnection first
 * points the parser at the new URL synchronously on an MTA thread. A BackgroundWorker then
 * connects and starts the parser, reporting Initialized and Connected as progress and finishing in
 * Running, Idle or Error. AbortConnection requests cancellation, switches to Aborting, and stops
 * and disconnects the parser on an MTA thread. The shared State property also lets the completion
 * handler skip a second Error notification and lets the sample handler drop samples while
 * aborting.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using TelvonexMediaParserLib;
using Telvonex.LoggerRegistryConfig;
using Telvonex.ApplicationTracking;

namespace Telvonex.RadarService.Communication
{
    internal sealed partial class MediaParser : IDisposable
    {
        #region Constructors

        /// <summary>
        /// Attaches the worker's handlers once for all connection attempts. Progress reporting and
        /// cancellation must be enabled because DoWork calls ReportProgress and AbortConnection
        /// calls CancelAsync, and BackgroundWorker throws InvalidOperationException for either when
        /// it is disabled.
        /// </summary>
        public MediaParser()
        {
            connectionWorker.WorkerReportsProgress = true;
            connectionWorker.WorkerSupportsCancellation = true;
            connectionWorker.DoWork += ConnectionWorker_DoWork;
            connectionWorker.RunWorkerCompleted += ConnectionWorker_RunWorkerCompleted;
            connectionWorker.ProgressChanged += ConnectionWorker_ProgressChanged;
        }

        #endregion
        //*****************************************************************************
        #region Public members

        public bool AllowUntrustedCertificates
        {
            get
            {
                // Reads only the untrusted-certificate bit; the other two bits that the setter
                // changes are not checked.
                return (mediaParser.NetworkSecurityFlags & (int)TelvonexMediaParserLib.NETWORK_SECURITY_FLAGS.AMP_ALLOW_UNTRUSTED_SSL_CERTIFICATES) > 0;
            }
            set
            {
                // Enabling sets the untrusted-certificate and any-security bits and clears
                // basic-security-prohibited. Disabling does the exact reverse. All other bits in
                // NetworkSecurityFlags keep their values either way.
                if (value)
                {
                    mediaParser.NetworkSecurityFlags = mediaParser.NetworkSecurityFlags | (int)TelvonexMediaParserLib.NETWORK_SECURITY_FLAGS.AMP_ALLOW_UNTRUSTED_SSL_CERTIFICATES;
                    mediaParser.NetworkSecurityFlags = mediaParser.NetworkSecurityFlags & ~(int)TelvonexMediaParserLib.NETWORK_SECURITY_FLAGS.AMP_BASIC_SECURITY_PROHIBITED;
                    mediaParser.NetworkSecurityFlags = mediaParser.NetworkSecurityFlags | (int)TelvonexMediaParserLib.NETWORK_SECURITY_FLAGS.AMP_ANY_SECURITY_ALLOWED;
                }
                else
                {
                    mediaParser.NetworkSecurityFlags = mediaParser.NetworkSecurityFlags & ~(int)TelvonexMediaParserLib.NETWORK_SECURITY_FLAGS.AMP_ALLOW_UNTRUSTED_SSL_CERTIFICATES;
                    mediaParser.NetworkSecurityFlags = mediaParser.NetworkSecurityFlags | (int)TelvonexMediaParserLib.NETWORK_SECURITY_FLAGS.AMP_BASIC_SECURITY_PROHIBITED;
                    mediaParser.NetworkSecurityFlags = mediaParser.NetworkSecurityFlags & ~(int)TelvonexMediaParserLib.NETWORK_SECURITY_FLAGS.AMP_ANY_SECURITY_ALLOWED;
                }
            }
        }

        public NetworkCredential Credentials
        {
            get
            {
                return credentials;
            }
            set
            {
                // The first assignment stores value, or a new empty credential for null, before
                // the comparison. A non-null first value therefore equals itself and returns early
                // without being copied to the parser; CreateMediaParser reads it from the field
                // instead.
                if (credentials == null)
                {
                    credentials = value ?? new NetworkCredential();
                }
                if (credentials.Equals(value))
                {
                    return;
                }
                
                // A value that differs from the stored one replaces the field and is copied to the
                // parser. The null-conditional reads push a null user name and password when value
                // is null.
                credentials = value;
                mediaParser.MediaUsername = credentials?.UserName;
                mediaParser.MediaPassword = credentials?.Password;
            }
        }

        public bool IsConnectionBusy()
        {
            return connectionWorker.IsBusy;
        }

        public void BeginConnection(string url)
        {
            // Only one worker run is allowed at a time, so a second call while connecting throws
            // instead of queuing.
            if (connectionWorker.IsBusy)
            {
                throw new Exception("A connection attempt is already in progress.");
            }

            // Connect finishes before the worker starts, so the URL is set and State and
            // IsAccessDenied are reset before any progress event arrives.
            Connect(url);

            // The parser is handed over as the worker argument. BackgroundWorker raises
            // ProgressChanged and RunWorkerCompleted through the context that called
            // RunWorkerAsync.
            connectionWorker.RunWorkerAsync(mediaParser);
        }

        public void AbortConnection()
        {
            //Abort the connection, if it's in progress.
            connectionWorker.CancelAsync();
            
            //Stop all work for media parser and disconnect from stream.
            State = ParserState.Aborting;
            // Subscribers see Aborting before Stop runs, and from this point the sample handler
            // ignores incoming samples.
            OnStateChanged?.Invoke(this, EventArgs.Empty);
            
            if (mediaParser == null)
            {
                return;
            }
            try
            {
                // Stop and Disconnect run on a new MTA thread that gets up to 30000 ms. A timeout
                // raises TimeoutException, which the COMException handler below does not catch.
                MtaThreadExecutor.Execute(_ => 
                {
                    mediaParser.Stop();
                    mediaParser.Disconnect();
                    return null;
                }, TimeoutInThirtySeconds);
                if (connectionWorker.IsBusy)
                {
                    //BackgroundWorker will change to State.Idle in its event callback ConnectionWorker_RunWorkerCompleted().
                    return;
                }
                State = ParserState.Idle;
                OnStateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (COMException e)
            {
                // MtaThreadExecutor rethrows a COMException from the action on this thread, so it
                // is caught here and wrapped together with its HRESULT.
                throw new Exception($"COM Exception - {e.ErrorCode}: {e.Message}");
            }
        }

        #endregion
        //*****************************************************************************
        #region Public events
        
        public event EventHandler OnStateChanged;
        public event EventHandler<MetadataSampleEventArgs> OnMetaSample;

        #endregion
        //*****************************************************************************
        #region Private members

        private const int TimeoutInThirtySeconds = 30000;

        /// <summary>
        /// Created once and reused for every connection attempt.
        /// </summary>
        private readonly BackgroundWorker connectionWorker = new BackgroundWorker();
        private NetworkCredential credentials;
        private TelvonexMediaParserLib.TelvonexMediaParser mediaParser;

        /// <summary>
        /// Shared by the worker handlers, the error handler and the sample handler. Connect and
        /// AbortConnection also set it on the caller's thread.
        /// </summary>
        public ParserState State { get; set; } = ParserState.Idle;

        /// <summary>
        /// Set by the error handler on an unauthorized error and cleared by Connect at the start of
        /// each attempt.
        /// </summary>
        public bool IsAccessDenied { get; private set; }

        #endregion
        //*****************************************************************************
        #region Private methods

        private void Connect(string url)
        {
            // Disconnects any earlier session before setting MediaURL, with url passed as the
            // action argument. The string argument selects the overload that has no timeout, so
            // this blocks until the MTA thread ends.
            MtaThreadExecutor.Execute(new MtaThreadAction(argument =>
            {
                mediaParser.Disconnect();
                mediaParser.MediaURL = (string) argument;
                return null;
            }), url);
            State = ParserState.Idle;
            IsAccessDenied = false;
        }

        [SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", 
            Justification = "Legacy code, needs refactoring")]
        private void ConnectionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a thread-pool thread. Cancellation is checked before Connect, after Connect
            // and after Start. Each hit sets e.Cancel and throws, and the general catch swallows
            // that exception, so the run completes as cancelled rather than failed.
            var parser = (TelvonexMediaParser) e.Argument;
            try
            {
                if (connectionWorker.CancellationPending)
                {
                    e.Cancel = true;
                    throw new Exception("Connection aborted");
                }
                connectionWorker.ReportProgress(0, ParserState.Initialized);
                // Only the metadata stream count is used. A count of zero ends the run with an
                // error instead of starting the parser.
                parser.Connect(out var videoStreams, out var metaStreams, out _);
                if (connectionWorker.CancellationPending)
                {
                    e.Cancel = true;
                    throw new Exception("Connection aborted");
                }
                connectionWorker.ReportProgress(0, ParserState.Connected);

                if (metaStreams > 0)
                {
                    parser.Start();
                }
                else
                {
                    // The general handler below catches this and rethrows it with a prefix, giving
                    // "Error when starting capture engine:" followed by a line break and this
                    // text.
                    throw new Exception("Current configuration or device does not provide metadata support.");
                }
                if (connectionWorker.CancellationPending)
                {
                    e.Cancel = true;
                    throw new Exception("Connection aborted");
                }
            }
            catch (COMException ex)
            {
                // An exception thrown inside this handler is not caught by the sibling catch
                // below, so these messages reach RunWorkerCompleted without a prefix. An abort
                // code turns the run into a cancellation, and unlisted codes rethrow the original
                // COMException.
                if (!e.Cancel)
                {
                    switch ((AMP_ERROR)ex.ErrorCode)
                    {
                        case AMP_ERROR.AMP_ERROR_ABORTED:
                            e.Cancel = true;
                            break;
                        case AMP_ERROR.AMP_ERROR_INVALID_ARGUMENT:
                            throw new Exception("Invalid Capture URI");
                        case AMP_ERROR.AMP_ERROR_UNAUTHORIZED:
                            throw new Exception("Invalid username or password");
                        default:
                            throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Non-COM exceptions, including the cancellation throws above, land here. They are
                // swallowed when e.Cancel is set and wrapped otherwise.
                if (!e.Cancel)
                {
                    throw new Exception($"Error when starting capture engine:\r\n{ex.Message}");
                }
            }
        }

        private void ConnectionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // When State is already Error, the handler returns without raising the event, so
                // an error the error handler has already reported is not announced twice.
                if (e.Error != null)
                {
                    if (State == ParserState.Error)
                    {
                        return;
                    }
                    State = ParserState.Error;
                }
                else if (e.Cancelled)
                {
                    // A cancelled run can come from an abort request or from an aborted COM error
                    // in DoWork.
                    State = ParserState.Idle;
                }
                else
                {
                    State = ParserState.Running;
                }
                OnStateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by OnStateChanged subscribers are tracked instead of
                // propagated.
                TrackerFactory.Instance.TrackError("Report Parser State Failed", ex);
            }
        }

        private void ConnectionWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                // UserState holds a ParserState here because DoWork reports only Initialized and
                // Connected.
                State = (ParserState) e.UserState;
                OnStateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                TrackerFactory.Instance.TrackError("Report Parser State Failed", ex);
            }
        }

        [SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", Justification = "Legacy code")]
        private void MediaParser_OnError(int errorCode)
        {
            var message = "Capture error: ";
            // Turns the parser's error code into a readable message; the unauthorized case is the
            // only one that also sets state.
            switch ((AMP_ERROR)errorCode)
            {
                case AMP_ERROR.AMP_ERROR_END_OF_STREAM:
                    message += "End of stream.";
                    break;
                case AMP_ERROR.AMP_ERROR_UNAUTHORIZED:
                    message += "Access denied by server.";
                    // Remains set until the next Connect, so callers can tell an authentication
                    // failure from other errors.
                    IsAccessDenied = true;
                    break;
                case AMP_ERROR.AMP_ERROR_ALREADY_CONNECTED:
                    message += "A connection has already been established for this object.";
                    break;
                case AMP_ERROR.AMP_ERROR_ALREADY_STARTED:
                    message += "Object has already been started.";
                    break;
                case AMP_ERROR.AMP_ERROR_BUILD_GRAPH_FAILED:
                    message += "Failed to build DirectShow graph.";
                    break;
                case AMP_ERROR.AMP_ERROR_CONTENT_TYPE:
                    message += "Error reading Content-Type in stream.";
                    break;
                case AMP_ERROR.AMP_ERROR_CREATE_DX9:
                    message += "Unable to create the DirectX 9 class object.";
                    break;
                case AMP_ERROR.AMP_ERROR_FAILED:
                    message += "An unspecified error occurred.";
                    break;
                case AMP_ERROR.AMP_ERROR_INTERNAL_CALLBACK:
                    message += "Failed to add internal callback.";
                    break;
                case AMP_ERROR.AMP_ERROR_INVALID_ARGUMENT:
                    message += "One or more properties are invalid.";
                    break;
                case AMP_ERROR.AMP_ERROR_INVALID_CAPTURE_URI:
                    message += "One or several sources failed to connect, but not all.";
                    break;
                case AMP_ERROR.AMP_ERROR_INVALID_SAFEARRAY:
                    message += "A parameter did not contain a valid safe array.";
                    break;
                case AMP_ERROR.AMP_ERROR_NO_MJPEG_SOURCE_FILTER:
                    message += "No TELVONEX MJPEG source filter has been installed.";
                    break;
                case AMP_ERROR.AMP_ERROR_NO_MJPEG_SOURCE_FILTER_VERSION:
                    message += "A newer version of the TELVONEX MJPEG source filter is required.";
                    break;
                case AMP_ERROR.AMP_ERROR_NETWORK:
                    message += "A network error occurred.";
                    break;
                case AMP_ERROR.AMP_ERROR_NON_CONNECTED:
                    message += "A connection has not been established for this object.";
                    break;
                case AMP_ERROR.AMP_ERROR_NON_STARTED:
                    message += "Object has not been started.";
                    break;
                case AMP_ERROR.AMP_ERROR_NO_AUDIO_STREAM:
                    message += "No audio stream available.";
                    break;
                case AMP_ERROR.AMP_ERROR_CONFIG_HEADER_CHANGED:
                    message += "The configuration header has changed.";
                    break;
                case AMP_ERROR.AMP_ERROR_UNEXPECTED_END_OF_STREAM:
                    message += "The stream ended while expecting more data.";
                    break;
                case AMP_ERROR.AMP_ERROR_NO_VIDEO_STREAM:
                    message += "No video stream available.";
                    break;
                case AMP_ERROR.AMP_ERROR_RECONNECT:
                    message += "Reconnection required.";
                    break;
                case AMP_ERROR.AMP_ERROR_NO_SOURCE_FILTER:
                    message += "No TELVONEX RTP source filter has been installed.";
                    break;
                case AMP_ERROR.AMP_ERROR_NO_SOURCE_FILTER_VERSION:
                    message += "A newer version of the TELVONEX RTP source filter is required.";
                    break;
                case AMP_ERROR.AMP_ERROR_NO_SERVICE:
                    message += "The requested stream could not be started due to service not available in server.";
                    break;
                case AMP_ERROR.AMP_ERROR_CERTIFICATE_WARNING:
                    message += "The device certificate could not be trusted.";
                    break;
                case AMP_ERROR.AMP_ERROR_BASIC_SECURITY_PROHIBITED:
                    message += "Basic authentication is not allowed.";
                    break;
                case AMP_ERROR.AMP_ERROR_INVALID_SECURITY_PROTOCOL:
                    message += "The negotiated secure protocol (SSL/TLS) version not permitted by the current setting.";
                    break;
                default:
                    // Unlisted codes are shown as eight hex digits. For example, 255 becomes
                    // 0x000000FF and -1 becomes 0xFFFFFFFF.
                    message += $"Unknown error code: 0x{errorCode:X8}";
                    break;
            }
            try
            {
                Log.Error("AMP error: " + message);
                // Sets Error directly, outside the worker's completion path. RunWorkerCompleted
                // relies on this to skip a repeated Error notification.
                State = ParserState.Error;
                OnStateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                TrackerFactory.Instance.TrackError("Report Parser State Failed", ex);
            }
        }

        private void MediaParser_OnMetaDataSample(
            int cookieId, int sampleType, int sampleFlags, ulong startTime, ulong stopTime, string metaData)
        {
            try
            {
                if (State == ParserState.Aborting)
                {
                    // If we already are aborting, we don't want to process any more results.
                    return;
                }
                // Only the metadata text is forwarded; the cookie, type, flags and timestamps are
                // not passed on.
                OnMetaSample?.Invoke(this, new MetadataSampleEventArgs(metaData));
            }
            catch (Exception ex)
            {
                // Subscriber exceptions are logged and dropped so they do not propagate back into
                // the parser callback.
                Log.Error("Exception in OnMetaDataSample", ex);
            }
        }

        /// <summary>
        /// Builds a parser that uses the shared 30000 ms value as its network timeout, the current
        /// credentials field and no login dialog. The argument is not read.
        /// </summary>
        private object CreateMediaParser(object argument)
        {
            var parser = new TelvonexMediaParserClass
            {
                SynchronizeUsingRTCP = false,
                NetworkTimeout = TimeoutInThirtySeconds,
                MediaUsername = credentials.UserName,
                MediaPassword = credentials.Password,
                ShowLoginDialog = false,
                NetworkSecurityFlags = 22
            };
            return parser;
        }

        #endregion
    }
}
