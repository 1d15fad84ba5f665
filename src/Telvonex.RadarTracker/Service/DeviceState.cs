/*
 * Couples a device id with its current status; only Status can change after creation.
 */
namespace Telvonex.RadarTracker.Service
{
    public class DeviceState
    {
        public DeviceState(string id, DeviceStatus status)
        {
            Id = id;
            Status = status;
        }

        /// <summary>
        ///     The device's serial number.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Settable, so the same DeviceState object can be updated in place.
        /// </summary>
        public DeviceStatus Status { get; set; }
    }
}
