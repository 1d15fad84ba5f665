/*
 * Lifecycle and outcome states a control group reports to clients.
 */
namespace Telvonex.RadarTracker.Service
{
    public enum ControlGroupStatus
    {
        Stopped,
        Starting,
        Idle,
        Tracking,
        OffSchedule,
        NotConfigured,
        Error,
        GroupRemoved
    }
}
