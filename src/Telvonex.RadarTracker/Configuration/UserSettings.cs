/*
 * Process-wide Parameters instance, replaced as a whole when parameters are loaded from XML.
 */
namespace Telvonex.RadarTracker.Configuration
{
    public static class UserSettings
    {
        public static Parameters Parameters { get; set; } = new Parameters();
    }
}
