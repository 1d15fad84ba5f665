// Stand-in for the Telvonex telemetry client: a faulted task is reported through TrackError.
using System.Threading.Tasks;

namespace Telvonex.ApplicationTracking
{
    public static class TaskTrackingExtensions
    {
        public static void Track(this Task task, TrackerFactory tracker, string operationName)
        {
            task.ContinueWith(t => tracker.TrackError(operationName + " Failed", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
