/*
 * Runs tracking end to end against the device simulator. TrackingFixture is built once for the
 * whole TrackingTests class. It starts the simulator with the scenario and sets up two groups: one
 * with a radar and a camera, and one with only a camera. It then starts the TestSystem and waits
 * up to 90 seconds for a tracked object. Each test reads or polls the status and tracking XML, or
 * the simulator's command log, and restarts nothing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Telvonex.RadarTracker.Configuration;
using Xunit;

namespace RadarTrackingService.Tests
{
    /// <summary>
    ///     One group (radar on a custom map, one camera) and one group without radar, tracking against the stand-in devices.
    /// </summary>
    public sealed class TrackingFixture : IDisposable
    {
        /// <summary>
        /// Shared with the mono-service test. The tests expect objects 1 and 2 to be reported and
        /// only object 1 to be tracked while a filter area is set.
        /// </summary>
        internal const string Scenario =
            "event 0 tns1:UserAlarm/tnsaxis:Recurring/Interval id=1 active=1\n" +
            "object 1 Human 0 20 0 0 1\n" +
            "object 2 Human 0 16 0 0 1\n" +
            "filter -2,14 2,14 2,18 -2,18\n";

        public TrackingFixture()
        {
            Devices = new Devices(Scenario);
            // The camera stands at (130, 100), beside the radar, which RadarGroup puts at (100,
            // 100) on a map of scale 2.
            Group = TestSystem.RadarGroup("tracking", 1, Devices.Radar(), Devices.Camera(new PointF(130, 100)));
            System = new TestSystem(Group, TestSystem.Group("no radar", 2, Devices.Camera(new PointF(0, 0))));
            // The tests start only after tracking has begun.
            System.WaitFor("tracking", t => t.Descendants("TrackedObject").Any(), "the camera tracks", 90);
        }

        internal Devices Devices { get; }

        internal TestSystem System { get; }

        internal ControlGroup Group { get; }

        public void Dispose()
        {
            System.Dispose();
            Devices.Dispose();
        }
    }

    public class TrackingTests : IClassFixture<TrackingFixture>
    {
        private readonly TrackingFixture fixture;

        public TrackingTests(TrackingFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Fetches the tracking view afresh on each access; Single throws unless exactly one Camera
        /// element is present.
        /// </summary>
        private XElement Camera => fixture.System.Get("tracking").Descendants("Camera").Single();

        /// <summary>
        /// The invariant culture makes a decimal point parse the same under any locale.
        /// </summary>
        private static double Number(XElement element, string name)
        {
            return double.Parse(element.Attribute(name).Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void StartsOneGroupPerControlGroupWithARadarAndCountsDevices()
        {
            var metrics = fixture.System.GroupManager.GetMetrics();

            // Cameras of both groups are counted, but only the group with a radar appears in the
            // status.
            Assert.Equal(1, metrics["RadarCount"]);
            Assert.Equal(2, metrics["CameraCount"]);
            Assert.Equal(fixture.Group.Id.ToString(), fixture.System.Get("status").Elements("Group").Single().Attribute("Id").Value);
        }

        [Fact]
        public void RadarFramesAndStateReachTheGroup()
        {
            Assert.Equal("Connected", TestSystem.Status(fixture.System.Get("status"), "RADAR" + fixture.Devices.RadarPort));
            Assert.Equal(new[] { "1", "2" }, fixture.System.Get("tracking").Descendants("Object").Select(o => o.Attribute("Id").Value).OrderBy(id => id));
        }

        [Fact]
        public void ObjectsInsideFilterAreasAreNotTracked()
        {
            Assert.Contains(fixture.System.Get("status").Descendants("Property"), p => p.Attribute("Id").Value == "FilterAreas");
            Assert.Equal("1", Camera.Element("TrackedObject").Attribute("Id").Value);
        }

        [Fact]
        public void ObjectsArePlacedOnTheCustomMap()
        {
            var tracked = fixture.System.Get("tracking").Descendants("Object").Single(o => o.Attribute("Id").Value == "1");

            // With the radar at (100, 100), object 1 is expected 40 map units along x, at (140,
            // 100), to two decimal places.
            Assert.Equal(140, Number(tracked, "X"), 2);
            Assert.Equal(100, Number(tracked, "Y"), 2);
        }

        [Fact]
        public void CameraIsConnectedWithItsLimitsAndParameters()
        {
            Assert.Equal("Connected", TestSystem.Status(fixture.System.Get("status"), "PTZ" + fixture.Devices.CameraPort));
            fixture.Devices.WaitForCommand(line => line.EndsWith("query=limits"), "the camera limits are read");
            fixture.Devices.WaitForCommand(line => line.Contains("param.cgi action=update&PTZ.UserAdv.U1.AdjustableZoomSpeedEnabled=true"), "the PTZ parameters are written");
        }

        [Fact]
        public void CameraIsDrivenTowardsItsTarget()
        {
            // Waits for a continuous move whose pan value is not zero and that holds no negative
            // value.
            fixture.Devices.WaitForCommand(line => line.Contains("continuouspantiltmove=") && !line.Contains("continuouspantiltmove=0,") && !line.Contains("=-"),
                "a continuous move to the right and down");
            fixture.System.WaitFor("tracking", t => Math.Abs(Number(t.Descendants("Camera").Single(), "Pan") - 90) < 5, "the camera pans to the target");
        }

        [Fact]
        public void ReportsGroupAndDeviceStates()
        {
            var status = fixture.System.WaitFor("status", s => s.Element("Group").Attribute("Status").Value == "Tracking", "the group reports tracking");

            Assert.Equal(2, status.Descendants("Device").Count());
        }

        [Fact]
        public void ReportsTrackingData()
        {
            // Tilt must come within 2 of -50.19, and the field of view must lie between 2.5 and
            // 60.
            var camera = fixture.System.WaitFor("tracking", t => Math.Abs(Number(t.Descendants("Camera").Single(), "Tilt") + 50.19) < 2, "the camera tilts to the target")
                .Descendants("Camera").Single();

            Assert.InRange(Number(camera, "FieldOfView"), 2.5, 60);
            Assert.Equal("1", camera.Element("TrackedObject").Attribute("Id").Value);
        }
    }
}
