using System;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Tracking;

namespace Telvonex.RadarService.Ptz
{
    /// <summary>
    /// Turns pan, tilt and zoom errors into integer camera speeds. It uses one PID controller per
    /// axis, with per-model gains.
    /// </summary>
    public class PtzSpeedCalculator
    {
        private readonly PidController panPidController;
        private readonly PidController tiltPidController;
        private readonly string cameraModel;

        private readonly double panPFactor = 1;
        private readonly double panIFactor = 0.8;
        private readonly double panDFactor = 0.1;

        private readonly double tiltPFactor = 1;
        private readonly double tiltIFactor = 1.8;
        private readonly double tiltDFactor = 0.1;

        private readonly double zoomSpeedFactor;

        public PtzSpeedCalculator(string cameraModel, CameraSpeed cameraSpeed)
        {
            this.cameraModel = cameraModel;
            
            // Models are matched by substring and the first matching branch wins. A model string
            // containing codes from two branches gets the earlier one. cameraModel must not be
            // null.
            if (cameraModel.Contains("P5624-E"))
            {
                panPFactor = 0.8;
            }
            else if (cameraModel.Contains("P5414-E"))
            {
                panPFactor = 0.3;
            }
            else if (cameraModel.Contains("Q8741") || cameraModel.Contains("Q8641") || cameraModel.Contains("Q8642") || cameraModel.Contains("Q6078"))
            {
                panPFactor = 3.5;
                panIFactor = 2;
            }
            else if (cameraModel.Contains("Q8742") || cameraModel.Contains("Q603"))
            {
                panPFactor = 2.5;
                panIFactor = 1;
            }
            else if (cameraModel.Contains("Q6155"))
            {
                panPFactor = 0.75;
            }
            else if (cameraModel.Contains("Q8685") || cameraModel.Contains("Q8752"))
            {
                panPFactor = 2.5;
                tiltPFactor = 6;
            }

            panPFactor *= cameraSpeed.Pan;
            panIFactor *= cameraSpeed.Pan;
            panDFactor *= cameraSpeed.Pan;

            tiltPFactor *= cameraSpeed.Tilt;
            tiltIFactor *= cameraSpeed.Tilt;
            tiltDFactor *= cameraSpeed.Tilt;

            panPidController = new PidController(panPFactor, panIFactor, panDFactor);
            tiltPidController = new PidController(tiltPFactor, tiltIFactor, tiltDFactor);

            zoomSpeedFactor = cameraSpeed.Zoom;
        }

        public void ResetPidValues()
        {
            panPidController.Reset();
            tiltPidController.Reset();
        }

        /// <summary>
        ///     Uses a PID control algorithm to calculate the camera speed needed to make the camera reach the target position. The
        ///     calculation takes the time interval between stateTime and the latestStateTime into account in order to make the camera
        ///     have the desired speed, also for future calculations. Even with a low sample rate, the calculated speeds will be
        ///     fairly constant. It's important since a constant value gives smoother movements and higher accuracy when motion
        ///     compensation is used.
        /// </summary>
        /// <param name="ptzState">Latest known camera PTZ state.</param>
        /// <param name="targetPan">Next PTZ target pan</param>
        /// <param name="stateTime">Time of the next PTZ state.</param>
        /// <returns>The calculated pan speed of the camera</returns>
        public int CalculatePtzPanSpeed(PtzState ptzState, double targetPan, DateTime stateTime)
        {
            // An unknown pan position yields no movement and does not feed the controller.
            if (double.IsNaN(ptzState.Pan))
            {
                return 0;
            }

            var latestPtzPan360 = ConvertTo360Degrees(ptzState.Pan);
            var targetPan360 = ConvertTo360Degrees(targetPan);
            var diffDegree = CalculateShortestDegreeDiff(targetPan360, latestPtzPan360);

            // Far from the target, only the proportional term acts. Setting the integral gain to 0
            // also clears the accumulated error, so no wind-up carries over when the camera gets
            // close.
            if (Math.Abs(diffDegree) < UserSettings.Parameters.PidControllerParameters.MaxUsePidDiffDeg)
            {
                panPidController.IntegralFactor = panIFactor;
                panPidController.DerivativeFactor = panDFactor;
            }
            else
            {
                panPidController.IntegralFactor = 0;
                panPidController.DerivativeFactor = 0;
            }

            var panSpeed = panPidController.GetNewControlValue(diffDegree, stateTime);

            // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2, whereas tilt
            // rounds.
            return (int) panSpeed;
        }

        /// <summary>
        ///     Uses a PID control algorithm to calculate the camera speed needed to make the camera reach the target position. The
        ///     calculation takes the time interval between stateTime and the latestStateTime into account in order to make the camera
        ///     have the desired speed, also for future calculations. Even with a low sample rate, the calculated speeds will be
        ///     fairly constant. It's important since a constant value gives smoother movements and higher accuracy when motion
        ///     compensation is used.
        /// </summary>
        /// <param name="ptzState">Latest known camera PTZ state.</param>
        /// <param name="targetTilt">Next PTZ target tilt</param>
        /// <param name="stateTime">Time of the next PTZ state.</param>
        /// <returns>The calculated tilt speed of the camera</returns>
        public int CalculatePtzTiltSpeed(PtzState ptzState, double targetTilt, DateTime stateTime)
        {
            if (double.IsNaN(ptzState.Tilt))
            {
                return 0;
            }

            // Tilt has no wrap-around, so a plain difference is used.
            var diffDegree = (targetTilt - ptzState.Tilt);

            // Gains are switched for every model, but only Q8685/Q8752 feed the tilt controller
            // below.
            if (Math.Abs(diffDegree) < UserSettings.Parameters.PidControllerParameters.MaxUsePidDiffDeg)
            {
                tiltPidController.IntegralFactor = tiltIFactor;
                tiltPidController.DerivativeFactor = tiltDFactor;
            }
            else
            {
                tiltPidController.IntegralFactor = 0;
                tiltPidController.DerivativeFactor = 0;
            }

            double tiltSpeed;
            if (cameraModel.Contains("P5624-E") || cameraModel.Contains("P5414-E"))
            {
                // Math.Round below rounds halves to even, so a 5 degree error gives 2.5, which
                // becomes 2, while 7 gives 3.5, which becomes 4.
                tiltSpeed = diffDegree / 2;
            }
            else if (cameraModel.Contains("Q8685") || cameraModel.Contains("Q8752"))
            {
                tiltSpeed = tiltPidController.GetNewControlValue(diffDegree, stateTime);
            }
            else
            {
                tiltSpeed = diffDegree;
            }
            
            return (int) Math.Round(tiltSpeed);
        }

        /// <summary>
        ///     Calculates a zoom speed proportional to the difference between the current and the target field of view,
        ///     scaled by the zoom speed factor and the camera model.
        /// </summary>
        /// <param name="ptzState">Latest known camera PTZ state.</param>
        /// <param name="targetFov">Next PTZ target field of view</param>
        /// <returns>The calculated zoom speed of the camera</returns>
        public int CalculatePtzZoomSpeed(PtzState ptzState, double targetFov)
        {
            if (double.IsNaN(ptzState.FieldOfView))
            {
                return 0;
            }

            // A positive error means the current field of view is wider than the target.
            var error = ptzState.FieldOfView - targetFov;

            // Adjust zoom speed in order to take the camera characteristics into account
            error *= zoomSpeedFactor;

            // Zero and negative errors use factor 7 for every model; the per-model factors below
            // apply only to positive errors.
            if (!(error > 0))
            {
                return (int) (error * 7);
            }

            int zoomSpeed;

            // For newer camera models we want slower and more precise movement of the camera
            if (cameraModel.Contains("P5624-E") || cameraModel.Contains("P5414-E") || cameraModel.Contains("Q8742") || cameraModel.Contains("Q603"))
            {
                // With 0.15, errors below about 6.7 truncate to speed 0. For example, 6 * 0.15 =
                // 0.9, which becomes 0.
                zoomSpeed = (int) (error * 0.15);
            }
            else if (cameraModel.Contains("Q6155") || cameraModel.Contains("Q6125") || cameraModel.Contains("Q6078"))
            {
                zoomSpeed = (int) (error * 14);
            }
            else
            {
                zoomSpeed = (int) (error * 7);
            }

            return zoomSpeed;
        }

        /// <summary>
        ///     Converts degree to 360 degrees
        /// </summary>
        private static double ConvertTo360Degrees(double degree)
        {
            // Maps negative angles into the upper half, so -90 becomes 270. An input of 0 becomes
            // 360, which the modulo in CalculateShortestDegreeDiff treats like 0.
            return degree > 0 ? degree : 360 + degree;
        }

        /// <summary>
        ///     Will always calculated the shortest angle diff based on the target position and the current
        ///     position
        /// </summary>
        /// <returns>The shortest diff angle towards the target position</returns>
        private static double CalculateShortestDegreeDiff(double targetPan360, double latestPtzPan360)
        {
            // Example: target 350 and current 10 give a raw difference of 340, so the distance is
            // 20. The direction is -1 because 340 lies in neither range, so the result is -20 and
            // the camera turns back through 0.
            var diff = Math.Abs(targetPan360 - latestPtzPan360) % 360;
            var diffDegree = diff > 180 ? 360 - diff : diff;
            var dir = targetPan360 - latestPtzPan360 >= 0 && targetPan360 - latestPtzPan360 <= 180 ||
                      targetPan360 - latestPtzPan360 <= -180 && targetPan360 - latestPtzPan360 >= -360
                ? 1
                : -1;
            diffDegree *= dir;
            return diffDegree;
        }
    }
}
