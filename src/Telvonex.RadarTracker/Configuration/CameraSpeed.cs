/*
 * Pan, tilt and zoom speed values, each defaulting to 1.
 */
namespace Telvonex.RadarTracker.Configuration
{
    public class CameraSpeed
    {
        public double Pan { get; set; } = 1;

        public double Tilt { get; set; } = 1;

        public double Zoom { get; set; } = 1;
    }
}
