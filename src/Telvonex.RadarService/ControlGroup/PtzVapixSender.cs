/*
 * Sends PTZ commands to a camera over HTTP by appending query strings to the control URL that
 * TrackerUnitService builds for the camera's tracker unit. Each command method takes a shared
 * lock, builds its URI, and issues it on the one WebClient either synchronously or asynchronously.
 * Credentials come from DeviceService, using the unit's operator account when one is set.
 * Reconnect swaps in a fresh WebClient with freshly read credentials and the completion handler
 * attached. Every command method reports success as a bool, and failures are logged only at debug
 * level.
 */
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Network;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Tracking;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Threading;

namespace Telvonex.RadarService.ControlGroup
{
    public class PtzVapixSender
    {
        private WebClient webClient;
        private AutoResetEvent eventHandle;
        private DeviceService deviceService;
        private PtzCamera ptzCamera;
        private ITrackerUnitService trackerUnitService;
        /// <summary>
        /// Serializes command methods so only one thread at a time builds and starts a request on
        /// the shared WebClient; for async requests the lock covers only starting the download.
        /// </summary>
        private object spinLock = new object();

        public PtzVapixSender(PtzCamera ptzCamera)
        {
            this.ptzCamera = ptzCamera;
            webClient = new WebClient();
            deviceService = new DeviceService();
            webClient.Credentials = GetCredentials();
            eventHandle = new AutoResetEvent(false);
            trackerUnitService = new TrackerUnitService();
        }

        /// <summary>
        /// Disposes the current client before creating the replacement, so later commands use new
        /// credentials and the DownloadStringCompleted handler.
        /// </summary>
        public void Reconnect()
        {
            webClient.Dispose();
            webClient = null;

            webClient = new WebClient();
            webClient.DownloadStringCompleted += WebClient_DownloadStringCompleted;
            webClient.Credentials = GetCredentials();
        }

        public bool MoveToHomePosition()
        {
            lock (spinLock)
            {
                Uri moveToHomePositionUri = new Uri(trackerUnitService.GetPtzControlUrl(ptzCamera.TrackerUnit).AbsoluteUri + "?move=home");

                try
                {
                    // The response body is ignored; a call that completes without throwing counts
                    // as success.
                    webClient.DownloadString(moveToHomePositionUri);
                    return true;
                }
                catch (Exception e) when (e is WebException || e is NotSupportedException)
                {

                    Log.Debug("WebException");
                    return false;
                }
            }
        }


        public bool AbsoluteMove(double pan, double tilt, double zoom, bool async = false)
        {
            lock (spinLock)
            {
                // Formatting with the en-GB culture makes the decimal separator a dot whatever the
                // machine's culture is. For example tilt 12.5, pan -30 and zoom 2 give
                // "?tilt=12.5&pan=-30&zoom=2".
                Uri absoluteMoveUri = new Uri(trackerUnitService.GetPtzControlUrl(ptzCamera.TrackerUnit).AbsoluteUri + "?tilt=" + tilt.ToString(CultureInfo.GetCultureInfo("en-GB")) + "&pan=" + pan.ToString(CultureInfo.GetCultureInfo("en-GB")) + "&zoom=" + zoom.ToString(CultureInfo.GetCultureInfo("en-GB")));

                try
                {
                    if (async)
                    {
                        // Returns true as soon as the request has started; a later failure does
                        // not reach the caller.
                        webClient.DownloadStringAsync(absoluteMoveUri);
                    }
                    else
                    {
                        webClient.DownloadString(absoluteMoveUri);
                    }
                    return true;
                }
                catch (Exception e) when (e is WebException || e is NotSupportedException)
                {

                    Log.Debug("WebException");
                    return false;
                }
            }
        }

        public bool ContinousMove(int panSpeed, int tiltSpeed, int zoomSpeed, bool async = false)
        {
            lock (spinLock)
            {
                // The speeds are plain integers, so panSpeed 10, tiltSpeed -5 and zoomSpeed 0
                // produce "?continuouspantiltmove=10,-5&continuouszoommove=0".
                Uri continuousMoveSpeedUri = new Uri(trackerUnitService.GetPtzControlUrl(ptzCamera.TrackerUnit).AbsoluteUri + "?continuouspantiltmove=" + panSpeed + "," + tiltSpeed + "&continuouszoommove=" + zoomSpeed);

                try
                {
                    if (async)
                    {
                        webClient.DownloadStringAsync(continuousMoveSpeedUri);
                    }
                    else
                    {
                        // The round-trip time is measured only on the synchronous path and stored
                        // on the camera as RequestTime.
                        DateTime startReq = DateTime.Now;
                        webClient.DownloadString(continuousMoveSpeedUri);
                        ptzCamera.RequestTime = DateTime.Now - startReq;
                    }
                    return true;
                }
                catch (Exception e) when (e is WebException || e is NotSupportedException)
                {
                    Log.Debug("WebException");
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses the operator account when the tracker unit has one, and otherwise the device's own
        /// credentials.
        /// </summary>
        private ICredentials GetCredentials()
        {
            if (ptzCamera.TrackerUnit.OperatorAccount != null)
            {
                return deviceService.GetCredentials(ptzCamera.TrackerUnit.Device, ptzCamera.TrackerUnit.OperatorAccount);
            }
            return deviceService.GetCredentials(ptzCamera.TrackerUnit.Device);
        }

        private void WebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // Reads Result only when the request neither failed nor was cancelled, because the
            // Result property throws in those cases.
            string result = e.Error == null && !e.Cancelled ? e.Result : null;
        }
    }
}
