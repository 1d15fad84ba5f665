/*
 * Connection details for a device: SecurityOptions chooses between HttpPort (default 80) and
 * HttpsPort (default 443), and Account starts as an empty instance.
 */
namespace Telvonex.RadarTracker.Network
{
    public class Device
    {
        public string SerialNumber { get; set; }

        public string Host { get; set; }

        public string Model { get; set; } = string.Empty;

        public int HttpPort { get; set; } = 80;

        public int HttpsPort { get; set; } = 443;

        public SecurityFlags SecurityOptions { get; set; }

        /// <summary>
        ///     The device's viewer account.
        /// </summary>
        public Account Account { get; set; } = new Account();
    }
}
