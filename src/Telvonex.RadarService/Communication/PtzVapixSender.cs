/*
 * Sends PTZ commands to a camera over HTTP through one WebClient, appending query strings to the
 * control URL that trackerUnitService derives from the camera's tracker unit. The request methods,
 * Abort, Reconnect, Reload and Dispose each lock on spinLock, so no two of them run their code on
 * one sender at the same time. Credentials come from deviceService for the camera's tracker unit,
 * and Reload rebuilds the client when they change. Synchronous continuous moves are timed, stored
 * in ptzCamera.RequestTime and passed to a throttled latency logger.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Threading;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Network;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Tracking;

namespace Telvonex.RadarService.Communication
{
    public class PtzVapixSender : IDisposable
    {
        /// <summary>
        /// Splitting on both characters with RemoveEmptyEntries handles CRLF and LF responses
        /// alike, because the empty entry between \r and \n is dropped.
        /// </summary>
        private static readonly char[] LineSeparators = { '\r', '\n' };
        private readonly DeviceService deviceService;
        private readonly AutoResetEvent eventHandle;
        private readonly PtzCamera ptzCamera;
        private readonly object spinLock;
        private readonly ITrackerUnitService trackerUnitService;
        /// <summary>
        /// Time of the last latency log line; LogRequestTime compares against it to throttle
        /// output.
        /// </summary>
        private DateTime lastLoggedRequestLatency;

        /// <summary>
        /// Integer moving average of synchronous request times, restarted from the latest sample
        /// after each log line.
        /// </summary>
        private int meanRequestTimeMs;
        /// <summary>
        /// Largest request time seen since the last log line; set back to zero after logging.
        /// </summary>
        private int peakRequestTimeMs;
        private WebClient webClient;

        // How often to log when there's possibly a network issue
        private readonly TimeSpan highLatencyLogInterval = TimeSpan.FromSeconds(10);

        // How often to log when everything seems fine
        private readonly TimeSpan normalLatencyLogInterval = TimeSpan.FromMinutes(60);

        public PtzVapixSender(PtzCamera ptzCamera)
        {
            this.ptzCamera = ptzCamera;
            webClient = new WebClient();
            deviceService = new DeviceService();
            webClient.Credentials = GetCredentials();
            eventHandle = new AutoResetEvent(false);
            trackerUnitService = new TrackerUnitService();
            spinLock = new SpinLock(true);
            // Backdating by the hourly interval minus 20 s makes the first normal-latency line due
            // about 20 s after construction. A high-latency line is due at the first slow sample,
            // since more than 10 s already appears to have passed.
            lastLoggedRequestLatency = DateTime.Now - normalLatencyLogInterval + TimeSpan.FromSeconds(20);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cancels a pending DownloadStringAsync request; because it takes the same lock, it waits
        /// until any synchronous request running on another thread has finished.
        /// </summary>
        public void Abort()
        {
            lock (spinLock)
            {
                webClient?.CancelAsync();
            }
        }

        /// <summary>
        /// Replaces the WebClient with a fresh one carrying newly read credentials. The old client
        /// is unsubscribed and disposed first, and holding the lock keeps request methods from
        /// touching the client while it is swapped.
        /// </summary>
        public void Reconnect()
        {
            lock (spinLock)
            {
                webClient.DownloadStringCompleted -= WebClient_DownloadStringCompleted;
                webClient.Dispose();
                webClient = null;
                webClient = new WebClient();
                webClient.DownloadStringCompleted += WebClient_DownloadStringCompleted;
                webClient.Credentials = GetCredentials();
            }
        }

        public void MoveToHomePosition()
        {
            lock (spinLock)
            {
                // A WebException is logged and swallowed, so callers get no signal that the move
                // failed; other exception types propagate.
                var moveToHomePositionUri =
                    new Uri(trackerUnitService.GetPtzControlUrl(ptzCamera.TrackerUnit).AbsoluteUri + "?move=home");

                try
                {
                    webClient.DownloadString(moveToHomePositionUri);
                }
                catch (WebException e)
                {
                    Log.Error("Move to home position failed", e);
                    return;
                }
            }
        }

        [SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Legacy code")]
        public bool AbsoluteMove(double pan, double tilt, bool async = false)
        {
            lock (spinLock)
            {
                // Values are formatted with en-GB so the decimal separator is a dot on any machine
                // culture; for example pan 30.5 and tilt -2.25 give "?tilt=-2.25&pan=30.5".
                var uriStr = trackerUnitService.GetPtzControlUrl(ptzCamera.TrackerUnit).AbsoluteUri +
                             "?tilt=" + tilt.ToString(CultureInfo.GetCultureInfo("en-GB")) +
                             "&pan=" + pan.ToString(CultureInfo.GetCultureInfo("en-GB"));

                try
                {
                    // In async mode, true only means the request was started; its outcome goes to
                    // the completion event, and only errors raised while starting it are caught
                    // here.
                    if (async)
                    {
                        webClient.DownloadStringAsync(new Uri(uriStr));
                    }
                    else
                    {
                        webClient.DownloadString(new Uri(uriStr));
                    }

                    return true;
                }
                catch (WebException e)
                {
                    Log.Error("Absolute move failed", e);
                    return false;
                }
            }
        }

        /// <summary>
        /// On success this returns (true, false). On a WebException SpeedSet is false, and
        /// AuthenticationFailed is true for any ProtocolError status, meaning the camera answered
        /// with an error HTTP status rather than failing at the network level.
        /// </summary>
        public (bool SpeedSet, bool AuthenticationFailed) ContinuousMove(int panSpeed, int tiltSpeed, int zoomSpeed,
            bool async = false)
        {
            lock (spinLock)
            {
                var uriStr = trackerUnitService.GetPtzControlUrl(ptzCamera.TrackerUnit).AbsoluteUri;
                // For pan 5, tilt -3 and zoom 0, the query becomes
                // "?continuouspantiltmove=5,-3&continuouszoommove=0".
                uriStr += "?continuouspantiltmove=" + panSpeed + ",";
                uriStr += tiltSpeed + "&continuouszoommove=" + zoomSpeed;

                // Proportional speed is only switched off for units whose PtzInfo reports that
                // they support it.
                if (ptzCamera.TrackerUnit.PtzInfo.CanDisableProportionalSpeed)
                {
                    uriStr += "&proportionalspeed=disabled";
                }

                try
                {
                    if (async)
                    {
                        webClient.DownloadStringAsync(new Uri(uriStr));
                    }
                    else
                    {
                        // Only synchronous calls are timed: the wall-clock duration is stored on
                        // the camera and passed to LogRequestTime, while async calls leave
                        // RequestTime unchanged.
                        var startTime = DateTime.Now;
                        webClient.DownloadString(new Uri(uriStr));
                        ptzCamera.RequestTime = DateTime.Now - startTime;
                        LogRequestTime((int)ptzCamera.RequestTime.TotalMilliseconds);
                    }

                    return (true, false);
                }
                catch (WebException e)
                {
                    Log.Error("Continuous move failed", e);

                    // Don't retry if this is a protocol-level error e.g. 4xx response
                    return (false, e.Status == WebExceptionStatus.ProtocolError);
                }
            }
        }

        /// <summary>
        /// Returns the integer after the first line that starts with "zoom=" (case-insensitive);
        /// for example, a response line "zoom=1200" gives 1200. Network errors and an unparsable
        /// value propagate to the caller, and a response without a zoom line ends in the exception
        /// below.
        /// </summary>
        public int GetCurrentZoom()
        {
            lock (spinLock)
            {
                var queryUri = trackerUnitService.GetPtzControlUrl(ptzCamera.TrackerUnit).AbsoluteUri;

                queryUri += "?query=" + "position";
                var returnMessages = webClient.DownloadString(queryUri);
                var lines = returnMessages.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in lines)
                {
                    if (line.StartsWith("zoom=", StringComparison.OrdinalIgnoreCase))
                    {
                        var returnValue = line.Substring(5);
                        return int.Parse(returnValue, CultureInfo.InvariantCulture);
                    }
                }
            }

            throw new Exception("Zoom value not unavailable");
        }

        /// <summary>
        /// Updates the camera's tracker unit first so that GetCredentials reads the new settings,
        /// then rebuilds the client only if the credentials differ by Equals. Calling Reconnect
        /// inside the lock works because a C# lock is reentrant on the same thread.
        /// </summary>
        public void Reload(TrackerUnit trackerUnit)
        {
            lock (spinLock)
            {
                ptzCamera.UpdateTrackerUnit(trackerUnit, true);
                if (!GetCredentials().Equals(webClient.Credentials))
                {
                    Reconnect();
                    Log.Info("Reconnects after credentials has been updated.");
                }
            }
        }

        /// <summary>
        /// Only the disposing path releases anything. Unsubscribing and disposing under the lock
        /// means a request method holding the client finishes first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            eventHandle?.Dispose();

            if (webClient == null)
                return;

            lock (spinLock)
            {
                webClient.DownloadStringCompleted -= WebClient_DownloadStringCompleted;
                webClient.Dispose();
            }
        }

        /// <summary>
        /// Uses the tracker unit's operator account when one is set, and otherwise the device's own
        /// credentials.
        /// </summary>
        private ICredentials GetCredentials()
        {
            return ptzCamera.TrackerUnit.OperatorAccount != null 
                ? deviceService.GetCredentials(ptzCamera.TrackerUnit.Device, ptzCamera.TrackerUnit.OperatorAccount) 
                : deviceService.GetCredentials(ptzCamera.TrackerUnit.Device);
        }

        /// <summary>
        /// Called only after timed synchronous moves while the caller holds the lock, so the
        /// statistics fields receive one update at a time.
        /// </summary>
        private void LogRequestTime(int requestTimeMs)
        {
            // Compute the exponential moving average of request latency
            meanRequestTimeMs += (requestTimeMs - meanRequestTimeMs) / 16;

            // Track latency spikes
            if (requestTimeMs > peakRequestTimeMs)
            {
                peakRequestTimeMs = requestTimeMs;
            }

            // The mean moves a sixteenth of the gap per sample using integer division: mean 100
            // with a 260 ms request gives 110, while gaps under 16 ms leave it unchanged.
            var timeSinceLastLog = DateTime.Now - lastLoggedRequestLatency;
            // Either a mean above 300 ms or a single spike above 1000 ms since the last line
            // counts as high latency.
            var isHighLatency = meanRequestTimeMs > 300 || peakRequestTimeMs > 1000;

            // Check if it makes sense to log now.
            // Avoid clogging the logs with normal latency value lines.
            // Normal latency (< 300 ms) should only be logged once an hour.
            // Log when latency is high (> 300 ms) only once every 10 seconds.
            if (timeSinceLastLog < normalLatencyLogInterval && !(isHighLatency && timeSinceLastLog >= highLatencyLogInterval))
            {
                // For example, mean 350 ms with 12 s since the last line logs, while mean 200 ms
                // with 30 minutes since the last line returns here.
                return;
            }

            try
            {
                // Building the name reads TrackerUnit and Device, so a failure there is logged as
                // an error instead of escaping the move call.
                var trackerName = $"{ptzCamera.TrackerUnit.Name} ({ptzCamera.TrackerUnit.Device.Host})";
                var message = $"{trackerName}: Latency (mean/max): {meanRequestTimeMs} / {peakRequestTimeMs} ms";

                if (isHighLatency)
                {
                    Log.Warn(message + " [LATENCY WARNING]");
                }
                else
                {
                    Log.Debug(message);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to log latency", e);
            }

            // Reset the periodic observed maximum latency
            peakRequestTimeMs = 0;
            // Restarting the average from the current sample makes each log window begin fresh
            // instead of carrying the previous mean.
            meanRequestTimeMs = requestTimeMs;

            // Set even when writing the log line failed, so the throttle still applies.
            lastLoggedRequestLatency = DateTime.Now;
        }

        private static void WebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
        }
    }
}
