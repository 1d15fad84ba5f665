/*
 * Checks that a running PtzController calibrates the camera's optical zoom limit from the zoom
 * position the simulated camera reports, after the camera has been driven through its CGI.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Telvonex.RadarService.Ptz;
using Telvonex.RadarTracker.Ptz;
using Xunit;

namespace RadarTrackingService.Tests
{
    public class CalibrationTests
    {
        [Theory]
        [InlineData(1, 0.5)]
        [InlineData(1.998, 1)]
        public void CalibratesTheOpticalZoomLimitFromTheCameraPosition(double zoomFactor, double zoomLimit)
        {
            using (var devices = new Devices(string.Empty))
            using (var client = new WebClient { Credentials = new NetworkCredential(Devices.User, Devices.Password) })
            {
                var unit = devices.Camera(PointF.Empty);
                unit.PtzInfo = new PtzInfo { MinFieldOfView = 2.5, MaxFieldOfView = 60, OnvifOpticalZoomLimit = 0.25 };
                var controller = new PtzController(new PtzCamera(unit), Guid.NewGuid(), 1);
                var run = Task.Run(() => controller.Run());
                devices.WaitForCommand(line => line.EndsWith("move=home"), "the controller sends the camera home");

                var ptz = $"http://127.0.0.1:{devices.CameraPort}/telvonex-cgi/com/ptz.cgi?";
                // Reads the zoom position from the query=position reply; Single throws unless
                // exactly one line starts with zoom=.
                int Zoom() => int.Parse(client.DownloadString(ptz + "query=position").Split('\n').Single(line => line.StartsWith("zoom=")).Substring(5));
                client.DownloadString(ptz + "continuouspantiltmove=0,0&continuouszoommove=100");
                // Zooms in until the position passes 2000 and then stops, so the value read next
                // is a fixed non-zero position.
                TestSystem.WaitUntil(() => Zoom() > 2000, "the camera zooms in");
                client.DownloadString(ptz + "continuouspantiltmove=0,0&continuouszoommove=0");
                var zoom = Zoom();
                // Reports that position scaled by zoomFactor and divided by 19999.0; from a
                // starting limit of 0.25, factor 1 must give a limit of 0.5 and factor 1.998 a
                // limit of 1.
                controller.UpdateCurrentPtzPosition(new PtzState { Pan = 0, Tilt = 0, Zoom = zoomFactor * zoom / 19999.0, RemoteTimestamp = DateTime.UtcNow });

                TestSystem.WaitUntil(() => unit.PtzInfo.OnvifOpticalZoomLimit == zoomLimit, "the zoom limit is calibrated", 20);
                controller.Stop();
                // Run must return within 20 s of Stop.
                Assert.True(run.Wait(TimeSpan.FromSeconds(20)));
            }
        }
    }
}
