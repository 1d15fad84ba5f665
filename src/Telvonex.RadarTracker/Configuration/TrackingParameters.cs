namespace Telvonex.RadarTracker.Configuration
{
    public class TrackingParameters
    {
        /// <summary>
        ///     Objects farther than this from a camera (metres) are not tracked by it.
        /// </summary>
        public double MaxTrackingDistance { get; set; } = 200;

        /// <summary>
        ///     Width (metres) that the field of view is fitted to around a tracked object.
        /// </summary>
        public double ObjectSize { get; set; } = 10;
    }
}
