// Stand-in for the Telvonex telemetry client: there is no telemetry service to connect to.
using Telvonex.LoggerRegistryConfig;

namespace Telvonex.ApplicationTracking
{
    public static class ApplicationTrackingHelper
    {
        public static void Init()
        {
            Log.Info("Telemetry: no telemetry service, tracked events are written to the log");
        }
    }
}
