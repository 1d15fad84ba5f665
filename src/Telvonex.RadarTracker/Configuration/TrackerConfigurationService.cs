/*
 * Deserializes configuration and parameter XML files. The global UserSettings.Parameters is
 * replaced only after deserialization succeeds.
 */
using System.IO;
using System.Xml.Serialization;

namespace Telvonex.RadarTracker.Configuration
{
    public class TrackerConfigurationService : ITrackerConfigurationService
    {
        public TrackerConfiguration LoadConfigurationFromXml(string configurationFile)
        {
            return Load<TrackerConfiguration>(configurationFile);
        }

        public void LoadParametersFromXml(string parameterFile)
        {
            UserSettings.Parameters = Load<Parameters>(parameterFile);
        }

        private static T Load<T>(string file)
        {
            // A missing file or malformed XML throws to the caller; the stream is closed either
            // way.
            using (var stream = File.OpenRead(file))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
