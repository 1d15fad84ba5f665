/*
 * Connects to one PTZ camera, reads its pan/tilt/zoom status from a metadata stream and keeps the
 * camera's PtzState current. Start blocks: it gets credentials, reads the device's field angle
 * limits (retrying on connection errors), opens a MediaParser on the camera's status URL, then
 * waits on eventHandle and reconnects after parser errors until Stop is called. Parser callbacks
 * turn parser states into ptzDeviceState values and turn each metadata sample into a new PtzState.
 * Both paths raise events for listeners. Stop only sets a flag and signals the wait; Delete
 * unsubscribes and disposes the parser.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using Telvonex.RadarTracker.Geometry;
using Telvonex.RadarTracker.Communication;
using Telvonex.RadarTracker.Network;
using Telvonex.RadarTracker.Metadata;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Tracking;
using Telvonex.RadarTracker.Service;
using Telvonex.LoggerRegistryConfig;

namespace Telvonex.RadarService.ControlGroup
{
	/// <summary>
	/// PtzMetadataReader handles communication with a ptz camera, receives its ptz metadata 
	/// and updates the camera position. 
	/// </summary>
	public class PtzMetadataReader
	{
		private Telvonex.RadarTracker.Metadata.IMetadataService metadataService;
		private Telvonex.RadarTracker.Tracking.ITrackerUnitService trackerUnitService;
		private Telvonex.RadarTracker.Ptz.PtzCamera ptzCamera;
		private MediaParser mediaParser;
		/// <summary>
		/// Single wake-up signal shared by Stop, PtzCommunicationState and ReceiveMetaData; Start
		/// uses it both as an interruptible 30 s retry delay and as its main wait. Being
		/// auto-reset, one Set releases one wait, and a Set with no waiter is kept until the next
		/// WaitOne.
		/// </summary>
		private AutoResetEvent eventHandle;
       
		private string user;
		private string password;

		/// <summary>
		/// Default field angle limits; Init overwrites each one only when the device reply contains
		/// the matching key.
		/// </summary>
		private double ptzMaxFieldAngle = 62.0;
		private double ptzMinFieldAngle = 2.0;

		private Telvonex.RadarTracker.Service.DeviceState	ptzDeviceState;

		private Telvonex.RadarTracker.Ptz.IPtzStateService ptzStateService;

		/// <summary>
		/// Set only by Stop and checked by every loop in Start, so cancellation takes effect at the
		/// next check or wake-up.
		/// </summary>
		private bool isCancellationRequested;

		//status
		public delegate void PtzDeviceStateChangedDelegate();
		public event PtzDeviceStateChangedDelegate OnPtzDeviceStateChangedDelegate;

		//position
		public delegate void PtzStateChangedDelegate(Telvonex.RadarTracker.Ptz.PtzCamera camera);
		public event PtzStateChangedDelegate OnPtzStateChanged;


		/// <summary>
		/// Creates a new instance of the <see cref="PtzMetadataReader"/> class.
		/// Initializes stream connection using specified PTZ reader settings.
		/// </summary>
		public PtzMetadataReader(Telvonex.RadarTracker.Ptz.PtzCamera camera)
		{
			ptzCamera			= camera;

			metadataService		= new Telvonex.RadarTracker.Metadata.MetadataService();
			trackerUnitService	= new Telvonex.RadarTracker.Tracking.TrackerUnitService();
			ptzStateService		= new Telvonex.RadarTracker.Ptz.PtzStateService();

			eventHandle			= new AutoResetEvent(false);

			mediaParser				= null;
			isCancellationRequested = false;

			// Status starts as Connecting, keyed by the device serial number; the handlers below
			// update this same object.
			ptzDeviceState = new Telvonex.RadarTracker.Service.DeviceState(camera.TrackerUnit.Device.SerialNumber, Telvonex.RadarTracker.Service.DeviceStatus.Connecting);
		}

		/// <summary>
		/// Start PTz metadata reading
		/// </summary>
		public void Start()
		{
			Log.Info("Start PTZ metadata reader " + ptzCamera.TrackerUnit.Device.Host);
			// Raised before any network work so listeners see the initial Connecting status.
			if (OnPtzDeviceStateChangedDelegate != null)
				OnPtzDeviceStateChangedDelegate();

			DeviceService deviceService = new DeviceService();
			NetworkCredential networkCredential = null;
			//get credentials
			try
			{
				//protocol
				Uri address = ((SecurityFlags.Https & ptzCamera.TrackerUnit.Device.SecurityOptions) != SecurityFlags.Https) ?
					new Uri("http://" + ptzCamera.TrackerUnit.Device.Host + ":" + ptzCamera.TrackerUnit.Device.HttpPort) :
					new Uri("https://" + ptzCamera.TrackerUnit.Device.Host + ":" + ptzCamera.TrackerUnit.Device.HttpsPort);

				//operator account user name
				ICredentials credentials;
				// The address built above uses https and HttpsPort when the Https security flag is
				// set, otherwise http and HttpPort; it only selects the DIGEST credential. The
				// operator account's credentials are used when one is set, otherwise the device's
				// own.
				if ((ptzCamera.TrackerUnit.OperatorAccount != null))
				{
					credentials = deviceService.GetCredentials(ptzCamera.TrackerUnit.Device, ptzCamera.TrackerUnit.OperatorAccount);
				}
				else
				{
					credentials = deviceService.GetCredentials(ptzCamera.TrackerUnit.Device);
				}

				//create credentials
				networkCredential = credentials.GetCredential(address, "DIGEST");
				// Kept for the MediaParser constructor further down.
				user		= networkCredential.UserName;
				password    = networkCredential.Password;	
			}
			catch (System.Security.Cryptography.CryptographicException)
			{
				Log.Error("Could not get credentials from PTZ . " + ptzCamera.TrackerUnit.Device.Host);
				// A credential decryption failure is reported as access denied and ends Start with
				// no retry.
				ptzDeviceState.Status = Telvonex.RadarTracker.Service.DeviceStatus.AccessDenied;
				if (OnPtzDeviceStateChangedDelegate != null)
					OnPtzDeviceStateChangedDelegate();
				return;
			}

			if (user == null)
			{
				// Ends Start without changing the status, which stays Connecting, and raises no
				// event.
				Log.Error("PTZ user = null  " + ptzCamera.TrackerUnit.Device.Host);
				return;
			}

			IDictionary<string,string> ptzParams = null;

			//get ptz parameters
			bool loop = true;
			// Only ConnectionException repeats the read, every 30 s or sooner if Stop signals;
			// authentication, authorization and trust errors set a status and end Start.
			while (!isCancellationRequested & loop)
			{
				try
				{
					Log.Info("Reading parameters from PTZ " + ptzCamera.TrackerUnit.Device.Host);
					// The reply is a key/value map for the "PTZ.Limit.L1" group, read by Init.
					ptzParams = deviceService.ReadParameters(ptzCamera.TrackerUnit.Device, "PTZ.Limit.L1", null);
					Log.Info("Received parameters from PTZ " + ptzCamera.TrackerUnit.Device.Host);
					loop = false;
				}
				catch (AuthenticationException)
				{
					Log.Error("AuthenticationException getting credentials from PTZ " + ptzCamera.TrackerUnit.Device.Host);
					ptzDeviceState.Status = Telvonex.RadarTracker.Service.DeviceStatus.AccessDenied;
					if (OnPtzDeviceStateChangedDelegate != null)
						OnPtzDeviceStateChangedDelegate();
					return;
				}
				catch (AuthorizationException)
				{
					Log.Error("AuthorizationException getting credentials from PTZ " + ptzCamera.TrackerUnit.Device.Host);
					ptzDeviceState.Status = Telvonex.RadarTracker.Service.DeviceStatus.AccessDenied;
					if (OnPtzDeviceStateChangedDelegate != null)
						OnPtzDeviceStateChangedDelegate();
					return;
				}
				catch (TrustException)
				{
					Log.Error("Certificate trust exception for {0}", ptzCamera.TrackerUnit.Device.Host);
					ptzDeviceState.Status = Telvonex.RadarTracker.Service.DeviceStatus.ConnectionFailed;
					if (OnPtzDeviceStateChangedDelegate != null)
						OnPtzDeviceStateChangedDelegate();
					return;
				}
				catch (ConnectionException)
				{
					Log.Error("Error connecting to PTZ, try reconnect  ConnectionException " + ptzCamera.TrackerUnit.Device.Host);
					ptzDeviceState.Status = Telvonex.RadarTracker.Service.DeviceStatus.ConnectionFailed;
					if (OnPtzDeviceStateChangedDelegate != null)
						OnPtzDeviceStateChangedDelegate();
					eventHandle.WaitOne(30000);	//try reconnect every 30s if fail
				}
			}
			// Stop can arrive during a retry wait, before the parser exists, so nothing needs
			// disposing here.
			if (isCancellationRequested)
			{
				Log.Debug("Cancel PTZ requested " + ptzCamera.TrackerUnit.Device.Host);
				return;
			}

			//update ptz limitis 
			try
			{
				Init(ptzParams);

				//create media reader
				mediaParser = new MediaParser(user, password);
                // The certificate trust setting must be applied before BeginConnection so that the
                // first connect uses it.
                mediaParser.AllowUntrustedCertificates =
                        Telvonex.RadarTracker.Configuration.UserSettings.Parameters.AllowUntrustedCertificates;
				mediaParser.OnStateChanged += new Telvonex.RadarService.ControlGroup.StateChangedDelegate(PtzCommunicationState);						//Parser state (sucess or fail)
                mediaParser.OnMetaSample += new MetaSampleDelegate(ReceiveMetaData);	//Transmit/receive metadata sample stream events.

				//start reading
				Uri media = trackerUnitService.GetPtzStatusUrl(ptzCamera.TrackerUnit);
	            Log.Debug("Connecting PTZ metadata reader " + ptzCamera.TrackerUnit.Device.Host);
                // Returns immediately; the connection runs on the parser's worker, and the outcome
                // arrives through PtzCommunicationState.
                mediaParser.BeginConnection(media.AbsoluteUri);

                //wait for exit or events (state changed)
                //restart connection if reader "fails"
                while (!isCancellationRequested)
                {
                    // Wakes on a parser error, on incomplete metadata or on Stop; any other wake
                    // just loops back to the wait.
                    eventHandle.WaitOne();
                    if (mediaParser.State == ParserState.Error)
                    {
                        // Waits for the parser's connection worker to finish, because
                        // BeginConnection throws while an attempt is still in progress.
                        while (mediaParser.IsConnectionBusy())
                            Thread.Sleep(20);
                        if (!isCancellationRequested)
                        {
                            // Cleared so GetCurentPtzPosition returns null and no stale position
                            // is reported while disconnected.
                            ptzCamera.PtzState = null;
                            // The 30 s delay between reconnects; Stop ends it early, and the flag
                            // check then exits instead of reconnecting.
                            eventHandle.WaitOne(30000);	//try reconnect every 30s if fail
                            if (isCancellationRequested)
                                break;
                            Log.Info("Reconnect to PTZ " + ptzCamera.TrackerUnit.Device.Host);
                            mediaParser.BeginConnection(media.AbsoluteUri);
                        }
                    }
                }
			}
			catch (ThreadAbortException)
			{
				Log.Info("ThreadAbortException");
				return;
			}
			catch (Exception)
			{
				Log.Error("Error connecting to PTZ " + ptzCamera.TrackerUnit.Device.Host);
				// Any other failure, including in Init or BeginConnection, sets Error and ends
				// Start without retrying.
				ptzDeviceState.Status = Telvonex.RadarTracker.Service.DeviceStatus.Error;
				if (OnPtzDeviceStateChangedDelegate != null)
					OnPtzDeviceStateChangedDelegate();
				return;
			}
		}

		/// <summary>
		/// Stop PTZ metadata reading in PTZ camera.
		/// </summary>
		public void Stop()
		{
			Log.Info("Stopping PTZ metadatareader " + ptzCamera.TrackerUnit.Device.Host);
			// Does not touch the parser; Start exits at its next check, and Delete releases the
			// parser.
			isCancellationRequested = true;
			eventHandle.Set(); //if in waithandle
		}

		/// <summary>
		/// Delete MediaParser.
		/// </summary>
		public void Delete()
		{
            if (mediaParser != null)
            {
                // Removing a newly created delegate works because delegates to the same method on
                // the same instance compare equal.
                mediaParser.OnStateChanged -= new Telvonex.RadarService.ControlGroup.StateChangedDelegate(PtzCommunicationState);						//Parser state (sucess or fail)
                mediaParser.OnMetaSample -= new MetaSampleDelegate(ReceiveMetaData);		//Transmit metadata sample stream events.
                mediaParser.Dispose();
                mediaParser = null;
            }
			Log.Info("Removed PTZ metadatareader " + ptzCamera.TrackerUnit.Device.Host);
		}

		/// <summary>
		/// Gets the PTZ device status.
		/// </summary>
		/// <returns></returns>
		public DeviceState GetPtzDeviceStatus()
		{
			return ptzDeviceState;
		}

		public PtzState GetCurentPtzPosition()
		{
			if (ptzCamera.PtzState == null)
				return null;
			// Callers get a new PtzState built from the current one rather than the camera's own
			// field.
			return new PtzState(ptzCamera.PtzState);
		}

        /// <summary>
		/// Handle ptz communication state.
		/// </summary>
        private void PtzCommunicationState()
        {
			try
			{
				// Error maps to AccessDenied or ConnectionFailed and wakes Start to reconnect;
				// Running maps to NotConfigured or Connected; Idle maps to Disconnected.
				// Initialized, Connected and Aborting leave the status unchanged, but the event
				// below is still raised.
				if (mediaParser.State == ParserState.Error)
				{
					Log.Info("PTZ state error connecting  " + ptzCamera.TrackerUnit.Device.Host);
					ptzDeviceState.Status = (mediaParser.IsAccessDenied) ?
						Telvonex.RadarTracker.Service.DeviceStatus.AccessDenied : Telvonex.RadarTracker.Service.DeviceStatus.ConnectionFailed;
					eventHandle.Set();
				}
				else if (mediaParser.State == ParserState.Running)
				{
					Log.Info("PTZ metedata parser running  " + ptzCamera.TrackerUnit.Device.Host);
					if (ptzCamera.TrackerUnit.IsConfigured == false)
					{
						Log.Info("PTZ not configured  " + ptzCamera.TrackerUnit.Device.Host);
						ptzDeviceState.Status = Telvonex.RadarTracker.Service.DeviceStatus.NotConfigured;
					}
					else
					{
						ptzDeviceState.Status = Telvonex.RadarTracker.Service.DeviceStatus.Connected;
					}
				}
				else if (mediaParser.State == ParserState.Idle)
				{
					ptzDeviceState.Status = Telvonex.RadarTracker.Service.DeviceStatus.Disconnected;
				}
			}
			catch (Exception ex)
			{
                ptzDeviceState.Status = Telvonex.RadarTracker.Service.DeviceStatus.Error;
                trackerUnitService.GetPtzStatusUrl(ptzCamera.TrackerUnit);
			    Log.Info("Ptz communication exception " + ptzCamera.TrackerUnit.Name + " " + ex.ToString());
			}

			if (OnPtzDeviceStateChangedDelegate != null)
				OnPtzDeviceStateChangedDelegate();
        }

		/// <summary>
		/// Receive Ms meta data.
		/// Update camera positions.
		/// </summary>
		/// <param name="startTime">The start time.</param>
		/// <param name="data">The meta data.</param>
		private void ReceiveMetaData(ulong startTime, string data)
		{
			// A null sample is read as an empty document.
			MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(data ?? ""));

			MetadataStream metaStream = metadataService.Read(stream);

			//update position (pan tilt zoom)
			try
			{
				// The new state is computed from the previous one, which is null after a
				// reconnect, and from the current field angle limits.
				ptzCamera.PtzState =ptzStateService.UpdatePtzState(ptzCamera.PtzState, metaStream.PTZ.PTZStatus, ptzMinFieldAngle, ptzMaxFieldAngle);
			}
			catch (Telvonex.RadarTracker.Ptz.IncompleteMetadataException)
			{
				// Setting State directly raises no parser event; Start sees Error after the Set
				// below and reconnects the usual way.
				mediaParser.State = ParserState.Error;
				ptzDeviceState.Status = Telvonex.RadarTracker.Service.DeviceStatus.Error;
				eventHandle.Set();

				if (OnPtzDeviceStateChangedDelegate != null)
					OnPtzDeviceStateChangedDelegate();
			}

			//call back with PTZ data when ready (not null)
			if (OnPtzStateChanged != null)
			{ 
				// Listeners get the camera only when its unit is configured and a position exists.
				if((ptzCamera.TrackerUnit.IsConfigured == true) && (ptzCamera.PtzState != null)) 
					OnPtzStateChanged(ptzCamera);
			}
		}

		/// <summary>
		/// Init ptz min and max field angle.
		/// </summary>
		/// <param name="ptzParams">The ptz params.</param>
		private void Init(IDictionary<string,string> ptzParams)
		{
			// Device values are divided by 10, so a MinFieldAngle of "20" becomes 2.0 and a
			// MaxFieldAngle of "620" becomes 62.0.
			if (ptzParams.ContainsKey("PTZ.Limit.L1.MinFieldAngle"))
				ptzMinFieldAngle = Convert.ToDouble(ptzParams["PTZ.Limit.L1.MinFieldAngle"]) / 10.0;
			if (ptzParams.ContainsKey("PTZ.Limit.L1.MaxFieldAngle"))
				ptzMaxFieldAngle = Convert.ToDouble(ptzParams["PTZ.Limit.L1.MaxFieldAngle"]) / 10.0;
		}
	}
}
