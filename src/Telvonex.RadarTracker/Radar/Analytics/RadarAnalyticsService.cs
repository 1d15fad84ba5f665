/*
 * Fetches a device's filter areas over HTTP and parses the XML answer into FilterArea polygons,
 * keeping the order in the document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Telvonex.RadarTracker.Network;

namespace Telvonex.RadarTracker.Radar.Analytics
{
    public class RadarAnalyticsService : IRadarAnalyticsService
    {
        private readonly DeviceService deviceService = new DeviceService();

        public async Task<IList<FilterArea>> LoadFilterAreaListAsync(Device device, CancellationToken ct)
        {
            var uri = new Uri(DeviceHttpClient.GetBaseUri(device), "/telvonex-cgi/radar/filterareas.cgi");
            // Failures of the HTTP request itself are outside the try below and propagate
            // unwrapped.
            var answer = await DeviceHttpClient.GetStringAsync(uri, deviceService.GetCredentials(device), ct).ConfigureAwait(false);

            try
            {
                // Expects FilterArea children of the root, each with an Id attribute and Point
                // children carrying x and y. A missing attribute makes its explicit cast throw. A
                // root without FilterArea elements yields an empty list.
                return XDocument.Parse(answer).Root.Elements("FilterArea")
                    .Select(area => new FilterArea
                    {
                        Id = (int)area.Attribute("Id"),
                        Points = area.Elements("Point").Select(point => new PointF((float)point.Attribute("x"), (float)point.Attribute("y"))).ToList()
                    })
                    .ToList();
            }
            catch (Exception e)
            {
                // Any parse or conversion error is rethrown as a ConnectionException that names
                // the host and keeps the original as the inner exception.
                throw new ConnectionException("Invalid filter area answer from " + device.Host + ": " + e.Message, e);
            }
        }
    }
}
