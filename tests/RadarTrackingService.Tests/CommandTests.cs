using System;
using System.Drawing;
using System.Linq;
using System.Net;
using Xunit;

namespace RadarTrackingService.Tests
{
    public sealed class CommandFixture : IDisposable
    {
        public CommandFixture()
        {
            Devices = new Devices(TrackingFixture.Scenario);
            Group = TestSystem.Group("commands", 1, Devices.Camera(new PointF(0, 0)));
            Group.RadarList.Add(Devices.Radar());
            System = new TestSystem(Group);
        }

        internal Devices Devices { get; }

        internal TestSystem System { get; }

        internal Telvonex.RadarTracker.Configuration.ControlGroup Group { get; }

        public void Dispose()
        {
            System.Dispose();
            Devices.Dispose();
        }
    }

    public class CommandTests : IClassFixture<CommandFixture>
    {
        private readonly CommandFixture fixture;

        public CommandTests(CommandFixture fixture)
        {
            this.fixture = fixture;
        }

        private string GroupId => fixture.Group.Id.ToString();

        [Fact]
        public void SetsAndClearsAManualTarget()
        {
            fixture.System.WaitFor("tracking", t => t.Descendants("Object").Any(), "objects are reported", 90);

            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("setvalue?id=" + GroupId, "<Target Id=\"99\" X=\"12.5\" Y=\"40\"/>"));
            var target = fixture.System.WaitFor("tracking", t => t.Descendants("Object").Any(o => o.Attribute("Id").Value == "99"), "the manual target is tracked")
                .Descendants("Object").Single(o => o.Attribute("Id").Value == "99");
            Assert.Equal("12.5", target.Attribute("X").Value);
            Assert.Equal("NotClassified", target.Attribute("Type").Value);

            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("setvalue?id=" + GroupId));
            fixture.System.WaitFor("tracking", t => t.Descendants("Object").All(o => o.Attribute("Id").Value != "99"), "the manual target is cleared");
        }

        [Fact]
        public void RefreshesAChangedARemovedAndANewGroup()
        {
            var camera = "PTZ" + fixture.Devices.CameraPort;
            fixture.System.WaitFor("status", s => TestSystem.Status(s, camera) == "Connected", "the camera connects");

            fixture.Group.CameraList[0].IsMaintenance = true;
            fixture.System.WriteConfiguration(fixture.Group);
            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("refreshgroup?id=" + GroupId));
            fixture.System.WaitFor("status", s => TestSystem.Status(s, camera) == "InMaintenance", "the camera is in maintenance");

            fixture.System.WriteConfiguration();
            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("refreshgroup?id=" + GroupId));
            TestSystem.WaitUntil(() => fixture.System.Post("setvalue?id=" + GroupId) == HttpStatusCode.InternalServerError, "the group is removed");

            fixture.Group.CameraList[0].IsMaintenance = false;
            fixture.System.WriteConfiguration(fixture.Group);
            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("refreshgroup?id=" + GroupId));
            fixture.System.WaitFor("status", s => TestSystem.Status(s, camera) == "Connected", "the group starts again");
            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("refreshstates"));
        }

        [Fact]
        public void RejectsBadRequestsAndKeepsServing()
        {
            Assert.Equal(HttpStatusCode.BadRequest, fixture.System.Post("setvalue?id=" + GroupId, "<Target Id=\"1\" X=\"a\"/>"));
            Assert.Equal(HttpStatusCode.BadRequest, fixture.System.Post("refreshgroup?id=not-a-group"));
            Assert.Equal(HttpStatusCode.InternalServerError, fixture.System.Post("setvalue?id=" + Guid.NewGuid(), "<Target Id=\"1\" X=\"1\" Y=\"2\"/>"));
            Assert.Equal(HttpStatusCode.NotFound, fixture.System.Post("nothing"));
            Assert.Equal(GroupId, fixture.System.Get("status").Element("Group").Attribute("Id").Value);
        }
    }
}
