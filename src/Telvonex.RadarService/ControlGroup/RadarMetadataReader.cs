/*
 * Connects to a radar's analytics stream and turns each metadata sample into a MetadataStream,
 * which is raised with the radar's exclude-area polygons. Start runs as a blocking loop on the
 * caller's thread. It resolves digest credentials, creates a MediaParser, retries fetching exclude
 * areas every 15 seconds on network errors, then opens the stream. After that it sleeps on an
 * AutoResetEvent. The parser's state callback signals that event on errors, which triggers a
 * reconnect after 30 seconds. Stop signals the same event to end the loop. One DeviceState
 * instance is updated throughout, and listeners are notified after each change.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security;
using System.Threading;
using Telvonex.RadarTracker.Network;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Metadata;
using Telvonex.RadarTracker.Tracking;
using Telvonex.RadarTracker.Service;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Radar.Analytics;
using System.IO;
using System.Text;
using System.Collections.Concurrent;

namespace Telvonex.RadarService.ControlGroup
{
    class RadarMetadataReader : IRadarMetadata
    {
        private IMetadataService metadataService;
        private TrackerUnit radar;
        private MediaParser mediaParser;
        /// <summary>
        /// One event is shared by Stop, the parser's error callback and every timed retry wait.
        /// Because it auto-resets, each Set wakes exactly one wait.
        /// </summary>
        private AutoResetEvent eventHandle;
        private string user;
        private string password;
        /// <summary>
        /// The same instance is mutated for the reader's whole life and handed out by
        /// GetRadarDeviceStatus, so callers see live status changes.
        /// </summary>
        private DeviceState radarDeviceState;
        /// <summary>
        /// Set only by Stop and checked by every loop in Start, including after each timed wait.
        /// </summary>
        private bool isCancellationRequested;
        private PolygonListPoints excludeAreaPolygonList;

        public RadarMetadataReader(TrackerUnit radar)
        {
            this.radar = radar;
            this.isCancellationRequested = false;
            this.metadataService = new MetadataService();
            this.eventHandle = new AutoResetEvent(false);
            // The status starts as Initializing, and that is what listeners see on the first
            // notification in Start.
            this.radarDeviceState = new DeviceState(this.radar.Device.SerialNumber, DeviceStatus.Initializing);
        }

        public event RadarDeviceStateChangedDelegate OnRadarDeviceStateChangedDelegate;
        public event RadarMetadataDelegate OnRadarMetadataDelegate;

        public void Start()
        {
            IDeviceService deviceService = new DeviceService();
            Log.Info("Start radar metadata reader " + radar.Device.Host);

            if (OnRadarDeviceStateChangedDelegate != null)
            {
                OnRadarDeviceStateChangedDelegate();
            }


            try
            {
                Uri deviceUri;

                if (!radar.Device.SecurityOptions.HasFlag(SecurityFlags.Https))
                {
                    deviceUri = new Uri("http://" + radar.Device.Host + ":" + radar.Device.HttpPort);
                }
                else
                {
                    deviceUri = new Uri("https://" + radar.Device.Host + ":" + radar.Device.HttpsPort);
                }

                
                // The stored credentials are resolved for digest authentication against that URI,
                // and the user name and password are kept for the MediaParser.
                NetworkCredential credentials = deviceService.GetCredentials(radar.Device).GetCredential(deviceUri, "DIGEST");
                user = credentials.UserName;
                password = credentials.Password;

            }
            catch (CryptographicException)
            {
                Log.Error("Could not get credentials from radar. " + radar.Device.Host);

                this.radarDeviceState.Status = DeviceStatus.AuthenticationError;
                if (OnRadarDeviceStateChangedDelegate != null)
                {
                    OnRadarDeviceStateChangedDelegate();
                }
                return;
            }

            try
            {
                mediaParser = new MediaParser(user, password);
                mediaParser.AllowUntrustedCertificates = UserSettings.Parameters.AllowUntrustedCertificates;
            }
            catch 
            {
                Log.Error("Error creating MediaParser " + radar.Device.Host);
                // The error is logged and rethrown, so the radar status is not changed on this
                // path.
                throw;
            }
            // Handlers are attached before BeginConnection so that the first state change and
            // sample are not missed.
            mediaParser.OnStateChanged += RadarCommunicationState;
            mediaParser.OnMetaSample += ReceiveMetaData;

            bool isConnectingExcludeAreas = true;

            try
            {
                // Authentication, authorization, certificate trust and not-found errors are final:
                // each sets a status and returns. Web and connection errors set Disconnected and
                // retry after 15 seconds, or sooner if Stop signals.
                while (!isCancellationRequested && isConnectingExcludeAreas)
                {
                    try
                    {

                        Log.Info("Connect to get exclude areas from radar. " + radar.Device.Host);
                        excludeAreaPolygonList = GetExcludeAreas();
                        Log.Info("Received exclude areas from radar. " + radar.Device.Host);

                        isConnectingExcludeAreas = false;
                    }
                    catch (AuthenticationException )
                    {
                        Log.Error("AuthenticationException getting credentials from radar " + radar.Device.Host);

                        this.radarDeviceState.Status = DeviceStatus.AuthenticationError;
                        if (OnRadarDeviceStateChangedDelegate != null)
                        {
                            OnRadarDeviceStateChangedDelegate();
                        }
                        return;
                    }
                    catch (AuthorizationException )
                    {
                        Log.Error("AuthorizationException getting credentials from radar " + radar.Device.Host);

                        this.radarDeviceState.Status = DeviceStatus.AuthenticationError;
                        if (OnRadarDeviceStateChangedDelegate != null)
                        {
                            OnRadarDeviceStateChangedDelegate();
                        }
                        return;
                    }
                    catch (TrustException )
                    {
                        Log.Error("Certificate trust exception for {0}", radar.Device.Host);

                        this.radarDeviceState.Status = DeviceStatus.Disconnected;
                        if (OnRadarDeviceStateChangedDelegate != null)
                        {
                            OnRadarDeviceStateChangedDelegate();
                        }
                        return;
                    }
                    catch (NotFoundException e)
                    {
                        Log.Error("Error connecting to radar. {0}.", e.Message);


                        this.radarDeviceState.Status = DeviceStatus.ConnectionError;
                        if (OnRadarDeviceStateChangedDelegate != null)
                        {
                            OnRadarDeviceStateChangedDelegate();
                        }
                        return;
                    }
                    catch (WebException e)
                    {
                        Log.Error("Error connecting to radar. {0}. Try reconnect {1}.", e.Message, radar.Device.Host);

                        this.radarDeviceState.Status = DeviceStatus.Disconnected;
                        if (OnRadarDeviceStateChangedDelegate != null)
                        {
                            OnRadarDeviceStateChangedDelegate();
                        }
                        
                        // When Stop signals this wait it returns early, and the loop condition
                        // then sees the cancellation flag and exits.
                        eventHandle.WaitOne(15000);
                    }
                    catch (ConnectionException e)
                    {
                        Log.Error("Error connecting to radar. {0}. Try reconnect {1}.", e.Message, radar.Device.Host);

                        this.radarDeviceState.Status = DeviceStatus.Disconnected;
                        if (OnRadarDeviceStateChangedDelegate != null)
                        {
                            OnRadarDeviceStateChangedDelegate();
                        }

                        eventHandle.WaitOne(15000);
                    }
                }

                // The exclude areas were fetched first, so every sample raised afterwards carries
                // the same polygon list.
                Uri url = new TrackerUnitService().GetAnalyticsUrl(radar);

                mediaParser.BeginConnection(url.AbsoluteUri);

                while (!isCancellationRequested)
                {
                    // Blocks with no timeout until RadarCommunicationState reports a parser error
                    // or Stop is called.
                    eventHandle.WaitOne();

                    if (mediaParser.State == ParserState.Error)
                    {
                        // Spins until the parser reports that its connection is no longer busy,
                        // before the same parser is asked to connect again.
                        do
                        {
                        }
                        while (mediaParser.IsConnectionBusy());

                        if (!isCancellationRequested)
                        {
                            // Waits 30 seconds between reconnect attempts; a Stop during this wait
                            // breaks out at once.
                            eventHandle.WaitOne(30000);
                            if (isCancellationRequested)
                            {
                                break;
                            }
                            Log.Info("Try reconnect to radar " + radar.Device.Host);


                            mediaParser.BeginConnection(url.AbsoluteUri);

                        }

                    }
                }

                // Detaching and disposing after the loop keeps parser callbacks from reaching this
                // instance once Start has returned.
                mediaParser.OnStateChanged -= RadarCommunicationState;
                mediaParser.OnMetaSample -= ReceiveMetaData;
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
            // The flag is set before signalling, so a thread woken by Set already sees the
            // cancellation request.
            this.isCancellationRequested = true;
            eventHandle.Set();
        }

        public DeviceState GetRadarDeviceStatus()
        {
            return this.radarDeviceState;
        }


        /// <summary>
        /// Maps parser states to device status. Error becomes AuthenticationError when access was
        /// denied and Disconnected otherwise, and it also wakes Start to reconnect. Running becomes
        /// OK or NotConfigured depending on the radar configuration, and Connecting becomes
        /// Connecting. Any other state leaves the status unchanged. Listeners are notified on every
        /// call, even when nothing changed.
        /// </summary>
        private void RadarCommunicationState()
        {
            try
            {
                if (mediaParser.State == ParserState.Error)
                {
                    Log.Info("Radar state error connecting " + radar.Device.Host);

                    this.radarDeviceState.Status = (mediaParser.IsAccessDenied) ? DeviceStatus.AuthenticationError : DeviceStatus.Disconnected;
                    eventHandle.Set();

                }
                else if (mediaParser.State == ParserState.Running)
                {
                    Log.Info("Radar metedata parser running " + radar.Device.Host);

                    if (!radar.IsConfigured)
                    {
                        Log.Info("Radar not configured " + radar.Device.Host);

                        this.radarDeviceState.Status = DeviceStatus.NotConfigured;
                    }
                    else
                    {
                        this.radarDeviceState.Status = DeviceStatus.OK;
                    }
                }
                else if (mediaParser.State == ParserState.Connecting)
                {
                    this.radarDeviceState.Status = DeviceStatus.Connecting;
                }
            }
            catch (Exception)
            {
                Log.Error("Error geting radar configuration state " + radar.Device.Host);
                this.radarDeviceState.Status = DeviceStatus.ConnectionError;
            }


            if (OnRadarDeviceStateChangedDelegate != null)
            {
                OnRadarDeviceStateChangedDelegate();
            }

        }

        private void ReceiveMetaData(ulong startTime, string data)
        {
            // A null sample becomes an empty string; the text is encoded as UTF-8 bytes so the
            // metadata service can read it as a stream.
            Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(data ?? ""));

            MetadataStream receive = this.metadataService.Read(stream);
            
            if (OnRadarMetadataDelegate != null)
            {
                OnRadarMetadataDelegate(receive, excludeAreaPolygonList);
            }
        }

        /// <summary>
        /// Only the first profile is read. Filters whose type contains "excludearea" in any letter
        /// case each become one polygon, using the first two values of every data entry. For
        /// example, type "ExcludeArea" with data [[1,2],[3,4]] gives one polygon with points (1,2)
        /// and (3,4). With no data or no profiles the result is an empty list, not null, and
        /// exceptions from the request propagate to Start's handlers.
        /// </summary>
        private PolygonListPoints GetExcludeAreas()
        {
            IRadarAnalyticsService getExcludeAreasServices = new RadarAnalyticsService();

            GetConfigurationResponse getExcludeAreaResponse = getExcludeAreasServices.GetConfiguration(radar.Device);
            PolygonListPoints polygonList = new PolygonListPoints();
            
            if (getExcludeAreaResponse.Data != null && getExcludeAreaResponse.Data.Profiles.Length > 0)
            {
                foreach (Filter filter in getExcludeAreaResponse.Data.Profiles[0].Filters)
                {
                    if (filter.Type.ToLower().Contains("excludearea"))
                    {
                        PolygonPoints polygon = new PolygonPoints();

                        foreach (double[] point in filter.Data)
                        {
                            polygon.PointList.Add(new Tuple<double, double>(point[0],point[1]));
                        }
                        polygonList.PolygonList.Add(polygon);
                    }
                }
            }
            return polygonList;
        }
    }
}
