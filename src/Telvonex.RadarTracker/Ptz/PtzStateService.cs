/*
 * Turns raw PTZ messages into camera states and works out the field of view from the zoom.
 * UpdatePtzState scales the pan and tilt values to degrees. UpdateFieldOfView then maps the zoom
 * onto a straight line between the camera's widest and narrowest field angles.
 */
using System;
using Telvonex.RadarTracker.MetadataFormat;

namespace Telvonex.RadarTracker.Ptz
{
    public class PtzStateService : IPtzStateService
    {
        private const double PanRangeDegrees = 180;
        private const double TiltRangeDegrees = 90;
        private const double DefaultOnvifOpticalZoomLimit = 0.5;

        public PtzState UpdatePtzState(PtzState currentState, PtzMessage ptzMessage)
        {
            if (ptzMessage == null)
            {
                // A null message keeps the previous state as it is, which may itself be null.
                return currentState;
            }

            // Pan and tilt are scaled by their ranges: pan 0.5 becomes 90 degrees and tilt -0.5
            // becomes -45 degrees. Zoom is copied unscaled, and FieldOfView is left for
            // UpdateFieldOfView.
            return new PtzState
            {
                Pan = ptzMessage.Pan * PanRangeDegrees,
                Tilt = ptzMessage.Tilt * TiltRangeDegrees,
                Zoom = ptzMessage.Zoom,
                IsZoomMoving = ptzMessage.IsZoomMoving,
                RemoteTimestamp = ptzMessage.UtcTime
            };
        }

        public PtzState UpdateFieldOfView(PtzState state, PtzInfo ptzInfo)
        {
            // A NaN zoom skips all checks below and returns the state without setting FieldOfView.
            if (double.IsNaN(state.Zoom))
            {
                return state;
            }

            if (ptzInfo == null || ptzInfo.MaxFieldOfView <= 0 || ptzInfo.MinFieldOfView <= 0)
            {
                throw new FieldOfViewException("The PTZ camera's field angles are not known.");
            }

            if (state.Zoom < 0 || state.Zoom > 1)
            {
                throw new FieldOfViewException(FormattableString.Invariant($"Zoom {state.Zoom} lies outside [0, 1]."));
            }

            // A limit of zero or less falls back to 0.5, so zoom 0.25 gives zoomPart 0.5. With max
            // 60 and min 2 degrees that is 60 - 58 * 0.5 = 31 degrees. Any zoom at or above the
            // limit clamps to the minimum angle.
            var zoomLimit = ptzInfo.OnvifOpticalZoomLimit > 0 ? ptzInfo.OnvifOpticalZoomLimit : DefaultOnvifOpticalZoomLimit;
            var zoomPart = Math.Min(state.Zoom / zoomLimit, 1);
            state.FieldOfView = ptzInfo.MaxFieldOfView - (ptzInfo.MaxFieldOfView - ptzInfo.MinFieldOfView) * zoomPart;
            return state;
        }
    }
}
