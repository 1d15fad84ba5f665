// Stand-in for the Telvonex telemetry client (Telvonex.ApplicationTracking). There is no telemetry
// service here, so every tracked event, error and exception is written to Log.
using System;
using System.Collections.Generic;
using System.Linq;
using Telvonex.LoggerRegistryConfig;

namespace Telvonex.ApplicationTracking
{
    public class TrackerFactory
    {
        public static TrackerFactory Instance { get; } = new TrackerFactory();

        public void TrackEvent(string eventName, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            var details = (properties ?? new Dictionary<string, string>()).Select(p => $"{p.Key}={p.Value}")
                .Concat((metrics ?? new Dictionary<string, double>()).Select(m => $"{m.Key}={m.Value}"));
            Log.Info("Event: {0} {1}", eventName, string.Join(" ", details));
        }

        public void TrackError(string message, Exception exception = null)
        {
            Log.Error("Error: {0} {1}", message, exception?.ToString() ?? string.Empty);
        }

        public void TrackException(Exception exception)
        {
            Log.Error("Exception", exception);
        }
    }
}
