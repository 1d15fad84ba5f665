/*
 * Exposes the tracker configuration and a method loading it from the file system.
 */
using Telvonex.RadarTracker.Configuration;

namespace Telvonex.RadarService.ControlGroup.Configuration
{
    public interface IConfigurationManager
    {
        TrackerConfiguration Configuration { get; }

        TrackerConfiguration LoadAndGetSettingsFromFilesystem();
    }
}
