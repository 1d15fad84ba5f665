/*
 * Two debug switches, both off by default, read with Parameters.
 */
namespace Telvonex.RadarTracker.Configuration
{
    public class DebugParameters
    {
        public bool DisablePtzControl { get; set; }

        public bool EnableDebugLogging { get; set; }
    }
}
