using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Telvonex.RadarTracker.Network;
using TelvonexMediaParserLib;
using Telvonex.LoggerRegistryConfig;

namespace Telvonex.RadarService.ControlGroup
{
	/// <summary>
	/// Wraps TelvonexMediaParser and makes execution less cumbersome by handling common errors or states
	/// and by convinient methods. 
	/// </summary>
	public partial class MediaParser: IDisposable
	{
		/// <summary>
		/// Network security flag that allows untrusted certificates.
		/// </summary>
		private const int AllowUntrustedCertificatesFlag = 1;

		/// <summary>
		/// Network security flag that disallows untrusted certificates.
		/// </summary>
		private const int DisallowUntrustedCertificatesFlag = 2;

		/// <summary>
		/// Error code of a connection attempt that is cancelled silently.
		/// </summary>
		private const int InvalidUrlErrorCode = -2147220477;

		/// <summary>
		/// Error code reported when the stream has ended.
		/// </summary>
		private const int EndOfStreamErrorCode = -2147219455;

		/// <summary>
		/// The media parser.
		/// </summary>
		private TelvonexMediaParserLib.TelvonexMediaParser mediaParser = null;

		/// <summary>
		/// The connection worker.
		/// </summary>
		private BackgroundWorker connectionWorker = null;

		/// <summary>
		/// Occurs when state changed.
		/// </summary>
		public event StateChangedDelegate OnStateChanged;

		/// <summary>
		/// Occurs when meta data sample recived.
		/// </summary>
		public event MetaSampleDelegate OnMetaSample;

		/// <summary>
		/// Gets or sets a value indicating whether UnTrusted certificates are allowed or not.
		/// </summary>
		/// <value>
		/// <c>true</c> if allow untrusted certificates; otherwise, <c>false</c>.
		/// </value>
		public bool AllowUntrustedCertificates
		{
			get
			{
				// Only the allow bit is tested; any nonzero result maps to true.
				return Convert.ToBoolean(	mediaParser.NetworkSecurityFlags &
											AllowUntrustedCertificatesFlag);
			}
			set
			{
				if (value == true)
				{
					// Setting one flag always clears the other, so both are never set at once.
					mediaParser.NetworkSecurityFlags |= AllowUntrustedCertificatesFlag;
					mediaParser.NetworkSecurityFlags &= ~DisallowUntrustedCertificatesFlag;
				}
				else
				{
					mediaParser.NetworkSecurityFlags &= ~AllowUntrustedCertificatesFlag;
					mediaParser.NetworkSecurityFlags |= DisallowUntrustedCertificatesFlag;
				}
			}
		}

		/// <summary>
		/// Gets or sets the state of the parser.
		/// </summary>
		/// <value>The state.</value>
		public ParserState State { get; set; }

		/// <summary>
		/// Gets or sets the error.
		/// </summary>
		/// <value>The error.</value>
		public string Error { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is access denied.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is access denied; otherwise, <c>false</c>.
		/// </value>
		public bool IsAccessDenied { get; set; }

		/// <summary>
		/// Determines whether connection is busy.
		/// </summary>
		/// <returns>
		/// 	<c>true</c> if this instance is connection busy; otherwise, <c>false</c>.
		/// </returns>
		public bool IsConnectionBusy()
		{
			return connectionWorker.IsBusy;
		}

		/// <summary>
		/// Begins connection to the given URI.
		/// </summary>
		/// <param name="url">The URL.</param>
		public void BeginConnection(string url)
		{
			if (connectionWorker.IsBusy)
				throw new Exception("A connection attempt is already in progress.");

			// Disconnect and change the URL of the media parser on an MTA thread
			MTAThreadExecuter.Execute(
				new MTAThreadAction(
					delegate(object argument)
					{
						//
						// Disconnect before changing the URL
						//
						mediaParser.Disconnect();
						mediaParser.MediaURL = (string)argument;
						return null;
					}
					), url);

			// These resets raise no OnStateChanged; subscribers first hear of the attempt through
			// the Initialized progress report.
			State = ParserState.Idle;
			Error = "";
			IsAccessDenied = false;

			connectionWorker.RunWorkerAsync(mediaParser);
		}

		/// <summary>
		/// Aborts current connection.
		/// </summary>
		public void AbortConnection()
		{
			// CancelAsync only sets CancellationPending. DoWork notices it only between its
			// blocking calls, so Connect or Start still run to completion.
			connectionWorker.CancelAsync();

			// Aborting is published before disconnecting so that metadata samples arriving
			// meanwhile are dropped.
			State = ParserState.Aborting;
			if (OnStateChanged != null)
				OnStateChanged();

			if (mediaParser != null)
			{
				try
				{
					// The 5000 literal binds to the int timeout overload. If Disconnect takes
					// longer, TimeoutException propagates through the rethrow below, leaving State
					// at Aborting.
					MTAThreadExecuter.Execute(new MTAThreadAction(
						delegate(object argument)
						{
							mediaParser.Disconnect();
							return null;
						}), 5000);

					// If the worker is still busy, State stays Aborting until RunWorkerCompleted
					// sets Idle or Error.
					if (connectionWorker.IsBusy == false)
					{
						State = ParserState.Idle;
						if (OnStateChanged != null)
							OnStateChanged();
					}
				}
				catch (COMException ex)
				{
					throw new Exception(
						string.Format("COM Exception - {0}: {1}", ex.ErrorCode, ex.Message));
				}
				catch (Exception)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Does work in connection worker.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance containing the event data.</param>
		private void ConnectionWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			TelvonexMediaParser mediaParser = (TelvonexMediaParser)e.Argument;
			try
			{
				if (connectionWorker.CancellationPending)
				{
					// Cancel is set before throwing so that both catch blocks swallow the
					// exception and the worker completes as cancelled rather than with an error.
					e.Cancel = true;
					throw new Exception("Connection aborted");
				}

				//
				// Report progress initialized = Connect parser
				//
				connectionWorker.ReportProgress(0, ParserState.Initialized);

				int idReturn;
				int videoStreams;
				object audioStreams;

				mediaParser.Connect(out idReturn, out videoStreams, out audioStreams);
				// Cancellation is checked after each blocking step so an abort takes effect as
				// soon as that step returns.
				if (connectionWorker.CancellationPending)
				{
					e.Cancel = true;
					throw new Exception("Connection aborted");
				}

				//
				// Report progress connected = Parser completed the scan for server capabilities
				//
				connectionWorker.ReportProgress(0, ParserState.Connected);

				// A connection reporting zero video streams is treated as having no metadata
				// support and ends as an error.
				if (videoStreams > 0)
				{
					// Start RTP.
					// RTP is handled asynchronously, so this call will not block the thread.
					//
					mediaParser.Start();
				}
				else
					throw new Exception("Current configuration or device does not provide metadata support.");

				if (connectionWorker.CancellationPending)
				{
					e.Cancel = true;
					throw new Exception("Connection aborted");
				}
			}
			catch (COMException ex)
			{
				if (!e.Cancel)
				{
					// This code ends the attempt silently as a cancel, so RunWorkerCompleted sets
					// Idle and no error message is recorded.
					if (ex.ErrorCode == InvalidUrlErrorCode)
						e.Cancel = true;
					else if (ex.ErrorCode == -2147220972)
					{
						// An exception thrown inside this catch block is not caught by the sibling
						// catch (Exception) below, so this message reaches RunWorkerCompleted
						// without the "Error when starting capture engine" prefix.
						throw new Exception(
									"Invalid Capture URI");

					}
					else
						throw;
				}
			}
			catch (Exception ex)
			{
				if (!e.Cancel)
				{
					throw new Exception(
							 "Error when starting capture engine:\r\n" + ex.Message);
				}
			}
		}

		/// <summary>
		/// Runs when connection worker is completed.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.ComponentModel.RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
		private void ConnectionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				// OnError may already have set State to Error with a more specific message; this
				// check keeps that message and avoids raising a second event.
				if (State != ParserState.Error)
				{
					State = ParserState.Error;
					Error = e.Error.Message;
					if (OnStateChanged != null)
						OnStateChanged();
				}
			}
			else if (e.Cancelled)
			{
				// The Idle state is reached both after an abort and after the silent cancel in
				// DoWork.
				State = ParserState.Idle;
				if (OnStateChanged != null)
					OnStateChanged();
			}
			else
			{
				// Connection completed successfully and parser is running
				State = ParserState.Running;
				if (OnStateChanged != null)
					OnStateChanged();
			}
		}

		/// <summary>
		/// Called when connection worker has progress.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.ComponentModel.ProgressChangedEventArgs"/> instance containing the event data.</param>
		private void ConnectionWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			//
			// Progress is sent with ParserState data
			//
			State = (ParserState)e.UserState;
			if (OnStateChanged != null)
				OnStateChanged();
		}


		/// <summary>
		/// Occurs when error recived.
		/// </summary>
		/// <param name="errorCode">The error code.</param>
		private void MediaParser_OnError(int errorCode)
		{
			string message = "Capture error: ";

			//
			// Check of error codes and exceptions
			//
			switch ((AMP_ERROR)errorCode)
			{
				case AMP_ERROR.AMP_ERROR_UNAUTHORIZED:
					message += "Access denied by server.";
					// This is the only error that sets IsAccessDenied; it is cleared only by
					// BeginConnection.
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
					message += "A parameter did not contain a valid safearray.";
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
				default:
					// This code has no AMP_ERROR member, so it is matched here as a plain int.
					if (errorCode == EndOfStreamErrorCode)
						message += "End of stream.";
					else
						message += string.Format("Unknown error code: 0x{0:X8}", errorCode);
					break;
			}

			Log.Debug("AMP error: " + message);
			State = ParserState.Error;
			Error = message;
			if (OnStateChanged != null)
				OnStateChanged();
		}

		/// <summary>
		/// Occurs when meta data sample recived.
		/// </summary>
		/// <param name="cookieID">The cookie ID.</param>
		/// <param name="sampleType">Type of the sample.</param>
		/// <param name="sampleFlags">The sample flags.</param>
		/// <param name="startTime">The start time.</param>
		/// <param name="stopTime">The stop time.</param>
		/// <param name="metaData">The meta data.</param>
		private void MediaParser_OnMetaDataSample(
								int cookieID,
								int sampleType,
								int sampleFlags,
								ulong startTime,
								ulong stopTime,
								string metaData)
		{
			// Samples are dropped while aborting so subscribers get none after AbortConnection has
			// begun.
			if (State == ParserState.Aborting)
				return;

			if (OnMetaSample != null)
				OnMetaSample(startTime, metaData);
		}
	}

	/// <summary>
	/// Specifies the current state of the parser.
	/// </summary>
	public enum ParserState
	{
		/// <summary>
		/// A successful connection moves Idle, Initialized, Connected and then Running. Aborting
		/// and Error can interrupt any of these stages.
		/// </summary>
		Idle,
		Initialized,
		Connected,
		Running,
		Aborting,
		Error
	}

	/// <summary>
	/// Delegate for receiving state changes from parser.
	/// </summary>
	public delegate void StateChangedDelegate();

	/// <summary>
	/// Delegate for receiving error messages from parser.
	/// </summary>
	public delegate void ErrorDelegate(string error);

	/// <summary>
	/// Delegate for transfering meta data samples to external applications.
	/// </summary>
	/// <param name="startTime">The start time.</param>
	/// <param name="data">The data.</param>
	public delegate void MetaSampleDelegate(ulong startTime, string data);

	/// <summary>
	/// Simple helper class to start a thread and join it
	/// with either a blocking approach or a timeout.
	/// 
	/// Application threads (such as the BackgroundWorker thread) are always MTA on .NET. 
	/// The main thread for a WPF or Windows Forms is STA. 
	/// Threads don't change their apartment state after being created but 
	/// they can use a different thread to execute a method.
	/// </summary>
	public static class MTAThreadExecuter
	{
		/// <summary>
		/// Executes the specified action on a thread without timeout.
		/// </summary>
		/// <param name="action">the action.</param>
		public static void Execute(MTAThreadAction action)
		{
			// The null argument binds to the object overload, not the int one, so this variant
			// waits without a timeout.
			Execute(action, null);
		}

		/// <summary>
		/// Executes the specified action with a timeout.
		/// </summary>
		/// <param name="action">the action.</param>
		/// <param name="timeout">the timeout in milliseconds.</param>
		public static void Execute(MTAThreadAction action, int timeout)
		{
			Execute(action, null, timeout);
		}

		/// <summary>
		/// Executes the specified action with an argument and no timeout.
		/// </summary>
		/// <param name="action">the action.</param>
		/// <param name="argument">the argument.</param>
		/// <returns>the return value provided by the action.</returns>
		public static object Execute(MTAThreadAction action, object argument)
		{
			// A negative timeout means Join waits indefinitely.
			return Execute(action, argument, -1);
		}

		/// <summary>
		/// Executes the specified action with an argument and a timeout.
		/// </summary>
		/// <param name="action">the action.</param>
		/// <param name="argument">the argument.</param>
		/// <param name="timeout">the timeout in milliseconds.</param>
		/// <returns>the return value provided by the action.</returns>
		public static object Execute(MTAThreadAction action, object argument, int timeout)
		{
			//
			// Create an action context
			//
			MTAThreadActionContext context = new MTAThreadActionContext();
			context.Action		= action;
			context.Argument	= argument;

			System.Threading.Thread thread = new System.Threading.Thread(DoWork);
			// The apartment state can only be set before Start.
			thread.SetApartmentState(System.Threading.ApartmentState.MTA);
			thread.Start(context);

			if (timeout >= 0)
			{
				// On timeout the thread keeps running and its result or exception is discarded;
				// the caller only gets a TimeoutException.
				if (thread.Join(timeout) == false)
				{
					throw new TimeoutException();
				}
			}
			else
			{
				thread.Join();
			}

			// Reading the context after Join is valid because the thread has finished; on timeout
			// this point is never reached.
			if (context.Exeption != null)
				throw context.Exeption;

			return context.Result;
		}

		/// <summary>
		/// Dos the work.
		/// </summary>
		/// <param name="argument">The argument.</param>
		private static void DoWork(object argument)
		{
			MTAThreadActionContext context = 
							(MTAThreadActionContext) argument;
			try
			{
				//
				// Invoke action from the thread
				//
				context.Result = context.Action(context.Argument);
			}
			catch (Exception ex)
			{
				// The exception is stored and rethrown on the caller's thread after Join, because
				// an unhandled exception on this thread would end the process.
				context.Exeption = ex;
			}
		}
        
        public class MTAThreadActionContext 
		{
            public MTAThreadAction Action { get; set; }
            public object Argument { get; set; }
            public object Result { get; set; }
            public Exception Exeption { get; set; }
        }
	}

	/// <summary>
	/// Action that run from the other thread.
	/// </summary>
	/// <param name="param">The param.</param>
	/// <returns></returns>
	public delegate object MTAThreadAction(object param);
}
