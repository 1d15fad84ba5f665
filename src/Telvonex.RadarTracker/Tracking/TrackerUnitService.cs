/*
 * Builds a tracker unit's device URLs from its base URI and reads its PTZ limits. The answer to
 * the limits query is parsed as key=value lines. Only field angles and the proportional-speed flag
 * are read.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.RadarTracker.Network;
using Telvonex.RadarTracker.Ptz;

namespace Telvonex.RadarTracker.Tracking
{
    public class TrackerUnitService : ITrackerUnitService
    {
        /// <summary>
        /// Splitting on both characters handles CRLF and LF answers; RemoveEmptyEntries drops blank
        /// lines.
        /// </summary>
        private static readonly char[] LineSeparators = { '\r', '\n' };
        private readonly DeviceService deviceService = new DeviceService();

        public Uri GetPtzStatusUrl(TrackerUnit trackerUnit)
        {
            return new Uri(DeviceHttpClient.GetBaseUri(trackerUnit.Device), "/telvonex-media/media.amp?ptz=all");
        }

        public Uri GetPtzControlUrl(TrackerUnit trackerUnit)
        {
            return new Uri(DeviceHttpClient.GetBaseUri(trackerUnit.Device), "/telvonex-cgi/com/ptz.cgi");
        }

        public Uri GetAnalyticsUrl(TrackerUnit trackerUnit, bool includeEvents, string eventTopicFilter)
        {
            var pathAndQuery = "/telvonex-media/media.amp?analytics=polygon";
            if (includeEvents)
            {
                // The topic filter is percent-escaped; Uri.EscapeDataString throws on null, so a
                // filter is needed when includeEvents is true.
                pathAndQuery += "&event=on&eventtopic=" + Uri.EscapeDataString(eventTopicFilter);
            }

            return new Uri(DeviceHttpClient.GetBaseUri(trackerUnit.Device), pathAndQuery);
        }

        public async Task<PtzInfo> GetPtzInfoAsync(TrackerUnit trackerUnit, CancellationToken ct)
        {
            var credentials = deviceService.GetCredentials(trackerUnit.Device);
            // Appends the query to the control URL, for example
            // "/telvonex-cgi/com/ptz.cgi?query=limits".
            var uri = new Uri(GetPtzControlUrl(trackerUnit).AbsoluteUri + "?query=limits");
            var answer = await DeviceHttpClient.GetStringAsync(uri, credentials, ct).ConfigureAwait(false);

            var ptzInfo = new PtzInfo();
            foreach (var line in answer.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first '=' only, so a line "MaxFieldAngle = 58.2" gives key
                // "maxfieldangle" and value 58.2. Lines without '=' are skipped.
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2)
                {
                    continue;
                }

                var value = parts[1].Trim();
                switch (parts[0].Trim().ToLowerInvariant())
                {
                    case "minfieldangle":
                        // Parsed with the invariant culture, so the decimal point must be '.'. A
                        // malformed number throws FormatException, which is not caught.
                        ptzInfo.MinFieldOfView = double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "maxfieldangle":
                        ptzInfo.MaxFieldOfView = double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "proportionalspeeddisable":
                        ptzInfo.CanDisableProportionalSpeed = bool.Parse(value);
                        break;
                }
            }

            // Keys missing from the answer leave those properties unset; this parser never sets
            // OnvifOpticalZoomLimit. UpdateFieldOfView rejects field angles of zero or less.
            return ptzInfo;
        }
    }
}
