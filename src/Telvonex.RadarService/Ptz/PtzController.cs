/*
 * Steers a PTZ camera toward a target pan, tilt and field of view by sending continuous-move
 * speeds from the loop in Run, which runs until Stop cancels it. UpdatePtzTarget and
 * UpdateCurrentPtzPosition store the target and the latest camera state in fields and set
 * eventHandle, so the loop wakes at once instead of after its three-second timeout. On each pass
 * the loop turns that state into speeds with PtzSpeedCalculator. It sends them only while
 * DeviceManagerService reports the camera free for this group's priority, and it skips speeds
 * equal to the last accepted ones. With no target it stops the camera and, once the configured
 * timeout has passed, sends it home once. Stop and Reload use the sender and token source that Run
 * creates, so Run must have begun first.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading;
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarService.Communication;
using Telvonex.RadarService.ControlGroup.Device;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Tracking;
using Telvonex.RadarTracker.Util;
using Telvonex.RadarTracker.Service;

namespace Telvonex.RadarService.Ptz
{
  public class PtzController : IDisposable
  {
    /// <summary>
    /// Timeout in seconds for both waits in the loop: a pass runs at least this often without a
    /// signal, and a failed authentication is retested at this interval.
    /// </summary>
    private const int WaitThreeSeconds = 3;
    /// <summary>
    /// Seconds to wait before reconnecting after a move fails for a reason other than
    /// authentication; the wait ends early when the token is canceled.
    /// </summary>
    private const int ReconnectTimerInSeconds = 30;
    /// <summary>
    /// Zero speed on every axis means stop. IsSameSpeed also uses this value as the allowed
    /// difference, so only exact repeats count as the same speed.
    /// </summary>
    private const int PtzStopMoveCommand = 0;

    private readonly AutoResetEvent eventHandle;
    /// <summary>
    /// Lets Reload or cancellation cut short the pause between authentication retests.
    /// </summary>
    private readonly AutoResetEvent authenticationEventHandle;
    private readonly PtzCamera ptzCamera;
    private readonly Guid groupId;
    private readonly IPtzStateService ptzStateService;
    /// <summary>
    /// Latest target from UpdatePtzTarget, with pan folded into -180..180 for inputs within one
    /// extra turn.
    /// </summary>
    private double targetPan;
    private double targetTilt;
    private double targetFov;
    /// <summary>
    /// Latest camera state with its field of view filled in. It is null until the first position
    /// arrives or after a null update, and speed control pauses while it is null.
    /// </summary>
    private PtzState ptzState;
    /// <summary>
    /// True while there is nothing to track. Run and NoTarget set it, and every UpdatePtzTarget
    /// clears it.
    /// </summary>
    private bool noTarget;
    /// <summary>
    /// Starts one day in the past so the home timeout has already passed at start. It is set to
    /// MaxValue after the home move, so the move cannot fire again until NoTarget records a new
    /// stop.
    /// </summary>
    private DateTime stoppedTrackingTime;
    private PtzVapixSender ptzVapixSender;
    private PtzSpeedCalculator ptzSpeedCalculator;
    private CancellationTokenSource cts;
    /// <summary>
    /// Last speeds the camera accepted, starting at zero; IsSameSpeed compares against them so
    /// identical commands are not resent.
    /// </summary>
    private int previousPanSpeed;
    private int previousTiltSpeed;
    private int previousZoomSpeed;
    /// <summary>
    /// Camera-side timestamp of the latest position. UpdatePtzTarget advances it by local elapsed
    /// time, so the speed calculator sees an estimate of the camera's current time.
    /// </summary>
    private DateTime lastPtzPositionTime;
    private DateTime lastPtzPositionTimeLocalTime;
    /// <summary>
    /// Stays false until calibration succeeds, so calibration is attempted on every pass until
    /// then.
    /// </summary>
    private bool isOnvifOpticalZoomLimitSet;
    /// <summary>
    /// Priority that DeviceManagerService uses to decide whether this group may move the camera;
    /// Reload replaces it.
    /// </summary>
    private int groupPriority;

    public PtzController(PtzCamera ptzCamera, Guid groupId, int groupPriority)
    {
      this.ptzCamera = ptzCamera;
      this.groupId = groupId;
      this.groupPriority = groupPriority;
      this.ptzStateService = new PtzStateService();
      this.ptzState = null;
      this.eventHandle = new AutoResetEvent(initialState: false);
      this.authenticationEventHandle = new AutoResetEvent(initialState: false);
      this.noTarget = false;
      this.stoppedTrackingTime = DateTime.Now.Subtract(TimeSpan.FromDays(1.0));
    }

    public event EventHandler<TrackingStateChangeEventArgs> OnPtzChangedTrackingState;
        
    public event EventHandler<ErrorStateChangedEventArgs> OnPtzTrackingErrorStateChanged;

    private bool IsTracking { get; set; }

    [SuppressMessage("Design", "GCop132", Justification = "Arguments are not ordered")]
    public void Run()
    {
      Log.Debug("Run PTZ Controller (" + ptzCamera.TrackerUnit.Device.Host + ")");
      // The registered callback sets both events on cancellation, so any wait in the loop returns
      // at once and the loop condition sees the cancellation.
      CancellationTokenHandler.RenewCancellationTokenSource(ref cts);
      cts.Token.Register(() =>
      {
        eventHandle.Set();
        authenticationEventHandle.Set();
      });

      // Set when a move reports failed authentication; while it is set, each pass only retests the
      // credentials with a stop command.
      var authenticationFailed = false;
      // IsTracking starts false, so on a first run this raises no event.
      SetTrackingState(false);
      noTarget = true;
      ptzSpeedCalculator = new PtzSpeedCalculator(ptzCamera.TrackerUnit.Device.Model, ptzCamera.TrackerUnit.CameraSpeed);
      ptzVapixSender = new PtzVapixSender(ptzCamera);
      // With stoppedTrackingTime a day old, the first idle pass sends the camera home again if the
      // timeout is under a day and the camera is free.
      ptzVapixSender.MoveToHomePosition();

      while (!cts.IsCancellationRequested)
      {
        eventHandle.WaitOne(TimeSpan.FromSeconds(WaitThreeSeconds));
        if (authenticationFailed)
        {
          // True means the stop command still fails authentication. The loop then waits on
          // authenticationEventHandle, which Reload sets, so with the earlier wait the retries can
          // be about six seconds apart.
          if (TestConnectionAfterCredentialsHasBeenUpdated())
          {
            Log.Warn($"Operator account has changed for Ptz camera skipping trying to control until it has been resolved, will retry {DateTime.Now.AddSeconds(WaitThreeSeconds)}");
            authenticationEventHandle.WaitOne(TimeSpan.FromSeconds(WaitThreeSeconds));
            continue;
          }

          authenticationFailed = false;
        }

        if (!isOnvifOpticalZoomLimitSet)
        {
          isOnvifOpticalZoomLimitSet = TryCalibrateOnvifOpticalZoomLimit();
        }

        // With a target but no camera state yet, nothing is sent and the tracking state is left
        // unchanged.
        if (!noTarget && !cts.IsCancellationRequested)
        {
          if (ptzState != null)
          {
            var panSpeed = ptzSpeedCalculator.CalculatePtzPanSpeed(ptzState, targetPan, lastPtzPositionTime);
            var tiltSpeed = ptzSpeedCalculator.CalculatePtzTiltSpeed(ptzState, targetTilt, lastPtzPositionTime);
            var zoomSpeed = ptzSpeedCalculator.CalculatePtzZoomSpeed(ptzState, targetFov);
            if (DeviceManagerService.Instance.IsCameraAvailableForTracking(
              groupPriority,
              ptzCamera.TrackerUnit.Device.SerialNumber,
              groupId))
            {
              SetTrackingState(true);
              // Keeps the authentication flag so a failure switches the next pass into retest
              // mode; a skipped repeat command yields false here.
              authenticationFailed = ContinuousMove(panSpeed, tiltSpeed, zoomSpeed).AuthenticationFailed;
            }
            else
            {
              SetTrackingState(false);
            }
          }
        }
        else
        {
          SetTrackingState(false);

          // Example: with a 60-second timeout and NoTarget at time T, the home move happens on the
          // first idle pass after T+60 s.
          if ((DateTime.Now - stoppedTrackingTime).TotalSeconds > UserSettings.Parameters.ReturnToHomeTimeoutSeconds)
          {
            // MaxValue makes the elapsed time negative, so the home move fires only once per stop.
            stoppedTrackingTime = DateTime.MaxValue;
            Log.Info("No tracking for {0} sec go to home position", UserSettings.Parameters.ReturnToHomeTimeoutSeconds);
            if (DeviceManagerService.Instance.IsCameraAvailableForTracking(
              groupPriority,
              ptzCamera.TrackerUnit.Device.SerialNumber,
              groupId))
            {
              ptzVapixSender.MoveToHomePosition();
            }
          }
          else if (noTarget && !cts.IsCancellationRequested && ptzState != null)
          {
            // Stop command while idle; after the first one is accepted, the de-duplication in
            // ContinuousMove suppresses repeats.
            ContinuousMove(PtzStopMoveCommand, PtzStopMoveCommand, PtzStopMoveCommand);
          }
        }
      }
      // Records the end of tracking if tracking was still active when the loop exited.
      NoTarget();
    }

    public void Stop()
    {
      Log.Debug($"Stopping {nameof(PtzController)}");
      // Runs the callback registered in Run, which releases its waits so the loop exits.
      cts.Cancel();
      ptzVapixSender.Abort();
      ptzVapixSender?.MoveToHomePosition();
    }

    public void Reload(TrackerUnit trackerUnit, int priority)
    {
      Log.Info($"Reloaded settings in {nameof(PtzController)}.");
      groupPriority = priority;
      // The camera data is updated before the sender reloads, and the event is set last so a
      // paused retest runs at once with the new settings.
      ptzCamera.UpdateTrackerUnit(trackerUnit, true);
      ptzVapixSender.Reload(trackerUnit);
      authenticationEventHandle.Set();
    }

    public void UpdatePtzTarget(double pan, double tilt, double fov, bool newTarget)
    {
      noTarget = false;
      // One turn is added or removed at most: 270 becomes -90 and -200 becomes 160, while inputs
      // beyond ±540 stay outside -180..180.
      if (pan > 180)
      {
        pan -= 360;
      }

      if (pan < -180)
      {
        pan += 360;
      }

      targetPan = pan;
      targetTilt = tilt;
      targetFov = fov;
      if (newTarget)
      {
        ptzSpeedCalculator?.ResetPidValues();
      }

      // Example: a position stamped R by the camera arrived locally at L. A target update at L+0.4
      // s moves this value to R+0.4 s and the local mark to L+0.4 s, so later updates add only the
      // newly elapsed time.
      lastPtzPositionTime += DateTime.Now - lastPtzPositionTimeLocalTime;
      lastPtzPositionTimeLocalTime = DateTime.Now;
      eventHandle.Set();
    }

    public void UpdateCurrentPtzPosition(PtzState state)
    {
      if (state == null)
      {
        // A null state pauses speed control, because the loop needs ptzState to compute speeds.
        ptzState = null;
        return;
      }

      try
      {
        ptzState = ptzStateService.UpdateFieldOfView(state, ptzCamera.TrackerUnit.PtzInfo);

        lastPtzPositionTime = state.RemoteTimestamp;

        lastPtzPositionTimeLocalTime = DateTime.Now;
        eventHandle.Set();
      }
      catch (FieldOfViewException)
      {
        // The stop command goes through ContinuousMove, so it is skipped if the last accepted
        // speeds were already zero. It can block for the reconnect wait if sending fails, and the
        // exception is then rethrown.
        Log.Error("UpdateCurrentPtzPosition got field of view exception will run stop command to stop the camera from spinning.");
        ContinuousMove(PtzStopMoveCommand, PtzStopMoveCommand, PtzStopMoveCommand);
        throw;
      }
    }

    public PtzState GetCurrentPtzPosition()
    {
      return ptzState;
    }

    public void NoTarget()
    {
      // Acts only while tracking, so a call when idle leaves noTarget and the home timer
      // unchanged.
      if (!IsTracking)
      {
        return;
      }

      noTarget = true;
      ptzSpeedCalculator?.ResetPidValues();
      stoppedTrackingTime = DateTime.Now;
    }

    public double GetMaxFieldAngle()
    {
      if (ptzCamera.TrackerUnit.PtzInfo != null)
      {
        return ptzCamera.TrackerUnit.PtzInfo.MaxFieldOfView;
      }
      // Zero when the unit has no PtzInfo.
      return 0;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!disposing)
      {
        return;
      }

      eventHandle?.Dispose();
      authenticationEventHandle?.Dispose();
      ptzVapixSender?.Dispose();
      CancellationTokenHandler.DisposeCancellationTokenSource(ref cts);
    }

    private void SetTrackingState(bool tracking)
    {
      // Raises OnPtzChangedTrackingState only on a real change, and resets the PID values on every
      // change.
      if (IsTracking == tracking)
      {
        return;
      }

      ptzSpeedCalculator?.ResetPidValues();
      IsTracking = tracking;
      OnPtzChangedTrackingState?.Invoke(this, new TrackingStateChangeEventArgs(ptzCamera, IsTracking));
    }
        
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Do not know if it was possible to correctly calibrate")]
    private bool TryCalibrateOnvifOpticalZoomLimit()
    {
      // Calibration needs a known state, a zoom that is not moving, and a zoom of at least 0.01.
      if (ptzState == null)
      {
        return false;
      }
      if (ptzState.IsZoomMoving)
      {
        return false;
      }
      if (ptzState.Zoom < 0.01)
      {
        return false;
      }

      try
      {
        // Example: a state-to-camera zoom ratio of 1 gives 19999 with error 0, so the limit
        // becomes 9999.5. A ratio of 0.5 gives 9999.5 with error 0.5, so it is rejected and tried
        // again next pass.
        var currentZoom = ptzVapixSender.GetCurrentZoom();
        var zoomFactor = ptzState.Zoom / currentZoom;
        var zoomScale = 19999 * zoomFactor;

        var error = Math.Abs(zoomScale - Math.Round(zoomScale));
        if (error < 0.05)
        {
          ptzCamera.TrackerUnit.PtzInfo.OnvifOpticalZoomLimit = Math.Round(zoomScale) / 2;
          Log.Info("ONVIF optical zoom limit determined for {0}: {1} (error: {2:0.000})", ptzCamera.TrackerUnit.Name, ptzCamera.TrackerUnit.PtzInfo.OnvifOpticalZoomLimit, error);
          return true;
        }
      }
      catch (WebException e)
      {
        // Canceled requests return false without being logged.
        if (e.Status != WebExceptionStatus.RequestCanceled)
        {
          Log.Error("Zoom Scale Calibration Failed", e);
        }
      }
      catch (Exception e)
      {
        TrackerFactory.Instance.TrackError("Zoom Scale Calibration Failed", e);
        Log.Error($"Error when calibrating zoom scale for {ptzCamera.TrackerUnit.Name}", e);
      }
      return false;
    }

    [SuppressMessage("Usage", "RCS1046:Asynchronous method name should end with \'Async\'.", Justification = "Legacy code")]
    private (bool SpeedSet, bool AuthenticationFailed) ContinuousMove(int panSpeed, int tiltSpeed, int zoomSpeed)
    {
      // Identical speeds return (false, false) without sending, which also reads as no
      // authentication failure.
      if (IsSameSpeed(panSpeed, tiltSpeed, zoomSpeed))
      {
        return (false, false);
      }
      
      var response = ptzVapixSender.ContinuousMove(panSpeed, tiltSpeed, zoomSpeed, async: false);

      // A failure not caused by authentication raises the error state, then blocks up to 30
      // seconds on the token's wait handle before reconnecting; Stop ends the wait early.
      if (!response.SpeedSet && !response.AuthenticationFailed)
      {
        Log.Info("Error sending VAPIX commend, sleep and retry....");
        OnPtzTrackingErrorStateChanged?.Invoke(this, new ErrorStateChangedEventArgs(ptzCamera, true, false));
        cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(ReconnectTimerInSeconds));
        ptzVapixSender.Reconnect();
      }
      else
      {
        OnPtzTrackingErrorStateChanged?.Invoke(this, new ErrorStateChangedEventArgs(ptzCamera, false, response.AuthenticationFailed));
      }

      // Speeds are stored only after the camera accepts them, so a failed command is sent again on
      // a later pass even if the speeds are unchanged.
      if (!response.SpeedSet)
      {
        return response;
      }

      previousPanSpeed = panSpeed;
      previousTiltSpeed = tiltSpeed;
      previousZoomSpeed = zoomSpeed;
      return response;
    }
        
    private bool TestConnectionAfterCredentialsHasBeenUpdated()
    {
      // Bypasses ContinuousMove, so this stop is never de-duplicated and changes neither the
      // stored speeds nor the error events.
      return ptzVapixSender.ContinuousMove(PtzStopMoveCommand, PtzStopMoveCommand, PtzStopMoveCommand, async: false).AuthenticationFailed;
    }

    private bool IsSameSpeed(int panSpeed, int tiltSpeed, int zoomSpeed)
    {
      return Math.Abs(previousPanSpeed - panSpeed) <= PtzStopMoveCommand &&
             Math.Abs(previousTiltSpeed - tiltSpeed) <= PtzStopMoveCommand &&
             Math.Abs(previousZoomSpeed - zoomSpeed) <= PtzStopMoveCommand;
    }
  }
}
