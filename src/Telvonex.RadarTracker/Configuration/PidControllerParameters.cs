/*
 * Holds MaxUsePidDiffDeg, defaulting to 10, as a section of Parameters.
 */
namespace Telvonex.RadarTracker.Configuration
{
    public class PidControllerParameters
    {
        public double MaxUsePidDiffDeg { get; set; } = 10;
    }
}
