/*
 * Loads the tracker configuration or the global parameters from XML files.
 */
namespace Telvonex.RadarTracker.Configuration
{
    public interface ITrackerConfigurationService
    {
        TrackerConfiguration LoadConfigurationFromXml(string configurationFile);

        void LoadParametersFromXml(string parameterFile);
    }
}
