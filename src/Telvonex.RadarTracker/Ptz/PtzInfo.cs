namespace Telvonex.RadarTracker.Ptz
{
    public class PtzInfo
    {
        /// <summary>
        ///     Narrowest horizontal field of view, in degrees.
        /// </summary>
        public double MinFieldOfView { get; set; }

        /// <summary>
        ///     Widest horizontal field of view, in degrees.
        /// </summary>
        public double MaxFieldOfView { get; set; }

        /// <summary>
        ///     ONVIF zoom value at which the optical zoom ends.
        /// </summary>
        public double OnvifOpticalZoomLimit { get; set; }

        public bool CanDisableProportionalSpeed { get; set; }
    }
}
