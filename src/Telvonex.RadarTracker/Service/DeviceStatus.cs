/*
 * Connection, access, configuration and group-lifecycle states a device can be reported in. GET
 * status writes these as the Device Status attribute.
 */
namespace Telvonex.RadarTracker.Service
{
    public enum DeviceStatus
    {
        Initialized,
        Connecting,
        Connected,
        ConnectionFailed,
        ConnectionException,
        AccessDenied,
        UnexpectedError,
        Disconnected,
        Idle,
        NotConfigured,
        NotFound,
        CannotGetCredentialsFromRadar,
        NotAuthorized,
        ControlGroupStarting,
        ControlGroupStopping,
        ControlGroupResume,
        InMaintenance,
        DeviceNotPtzCapable,
        DeviceNotEnabled,
        DeviceNotAvailable,
        DeviceError,
        DeviceNotConfigured
    }
}
