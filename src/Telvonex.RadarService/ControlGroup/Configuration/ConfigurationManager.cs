/*
 * Loads the tracker configuration from the XML file named by
 * UserSettings.Parameters.ConfigurationFile, or creates a default TrackerConfiguration when that
 * file does not exist, and keeps the result in Configuration.
 */
using System.IO;
using Telvonex.RadarTracker.Configuration;

namespace Telvonex.RadarService.ControlGroup.Configuration
{
    public class ConfigurationManager : IConfigurationManager
    {
        private readonly ITrackerConfigurationService trackerConfigurationService = new TrackerConfigurationService();
        public TrackerConfiguration Configuration { get; private set; } = new TrackerConfiguration();

        public TrackerConfiguration LoadAndGetSettingsFromFilesystem()
        {
            // Each call replaces Configuration, so a missing file resets it to defaults rather
            // than keeping the earlier value; errors from loading an existing file are not caught
            // here.
            Configuration = File.Exists(UserSettings.Parameters.ConfigurationFile)
                ? trackerConfigurationService.LoadConfigurationFromXml(UserSettings.Parameters.ConfigurationFile)
                : new TrackerConfiguration();

            return Configuration;
        }
    }
}
