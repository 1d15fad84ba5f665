/*
 * Exercises the service's HTTP commands (setvalue, refreshgroup, refreshstates) against simulated
 * devices and checks their effect through the tracking and status replies. xUnit shares one
 * CommandFixture, with its single radar-and-camera group and one service, across all CommandTests.
 * Because test order is not fixed, each test must leave the group as it found it.
 * GroupMaintenanceTests builds its own two groups and checks that a camera in maintenance in one
 * group stops the camera moves of the other group.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace RadarTrackingService.Tests
{
    public sealed class CommandFixture : IDisposable
    {
        /// <summary>
        /// The radar is added to the group before the service is built from it.
        /// </summary>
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
            // Waits up to 90 s for the scenario to produce objects, so the group is running before
            // any command is sent.
            fixture.System.WaitFor("tracking", t => t.Descendants("Object").Any(), "objects are reported", 90);

            // A Target element sets a manual target. The 204 reply comes before the target
            // appears, so the tracking reply is polled.
            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("setvalue?id=" + GroupId, "<Target Id=\"99\" X=\"12.5\" Y=\"40\"/>"));
            var target = fixture.System.WaitFor("tracking", t => t.Descendants("Object").Any(o => o.Attribute("Id").Value == "99"), "the manual target is tracked")
                .Descendants("Object").Single(o => o.Attribute("Id").Value == "99");
            Assert.Equal("12.5", target.Attribute("X").Value);
            Assert.Equal("NotClassified", target.Attribute("Type").Value);

            // A setvalue with no body clears the manual target.
            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("setvalue?id=" + GroupId));
            fixture.System.WaitFor("tracking", t => t.Descendants("Object").All(o => o.Attribute("Id").Value != "99"), "the manual target is cleared");
        }

        [Fact]
        public void RefreshesAChangedARemovedAndANewGroup()
        {
            var camera = "PTZ" + fixture.Devices.CameraPort;
            fixture.System.WaitFor("status", s => TestSystem.Status(s, camera) == "Connected", "the camera connects");

            // The camera is dropped only from the written configuration; the unit is kept here and
            // put back, so later steps and tests see the same group.
            var unit = fixture.Group.CameraList[0];
            fixture.Group.CameraList.Clear();
            fixture.System.WriteConfiguration(fixture.Group);
            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("refreshgroup?id=" + GroupId));
            fixture.System.WaitFor("status", s => TestSystem.Status(s, camera) == null, "the removed camera is no longer reported");
            // The camera is back in the group object, but it is written again only once the
            // maintenance flag is set.
            fixture.Group.CameraList.Add(unit);

            fixture.Group.CameraList[0].IsMaintenance = true;
            fixture.System.WriteConfiguration(fixture.Group);
            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("refreshgroup?id=" + GroupId));
            fixture.System.WaitFor("status", s => TestSystem.Status(s, camera) == "InMaintenance", "the camera is in maintenance");

            // Writing a configuration without the group and refreshing it removes the group;
            // setvalue then answers 500, as it does for an unknown id.
            fixture.System.WriteConfiguration();
            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("refreshgroup?id=" + GroupId));
            TestSystem.WaitUntil(() => fixture.System.Post("setvalue?id=" + GroupId) == HttpStatusCode.InternalServerError, "the group is removed");

            // Clearing maintenance and writing the group again restores the fixture's original
            // configuration.
            fixture.Group.CameraList[0].IsMaintenance = false;
            fixture.System.WriteConfiguration(fixture.Group);
            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("refreshgroup?id=" + GroupId));
            fixture.System.WaitFor("status", s => TestSystem.Status(s, camera) == "Connected", "the group starts again");
            Assert.Equal(HttpStatusCode.NoContent, fixture.System.Post("refreshstates"));
        }

        [Fact]
        public void RejectsBadRequestsAndKeepsServing()
        {
            // A non-numeric X gives 400, an id that is not a GUID gives 400, a well-formed but
            // unknown group id gives 500 and an unknown command 404.
            Assert.Equal(HttpStatusCode.BadRequest, fixture.System.Post("setvalue?id=" + GroupId, "<Target Id=\"1\" X=\"a\"/>"));
            Assert.Equal(HttpStatusCode.BadRequest, fixture.System.Post("refreshgroup?id=not-a-group"));
            Assert.Equal(HttpStatusCode.InternalServerError, fixture.System.Post("setvalue?id=" + Guid.NewGuid(), "<Target Id=\"1\" X=\"1\" Y=\"2\"/>"));
            Assert.Equal(HttpStatusCode.NotFound, fixture.System.Post("nothing"));
            // After these rejections the service still answers status, with the fixture's group as
            // its first Group element.
            Assert.Equal(GroupId, fixture.System.Get("status").Element("Group").Attribute("Id").Value);
        }
    }

    public class GroupMaintenanceTests
    {
        [Fact]
        public void AUnitInMaintenanceHoldsEveryGroupUntilItLeavesMaintenance()
        {
            // Both device sets play this script; the first group's camera must be driven from it.
            const string Moving = "event 0 tns1:UserAlarm/tnsaxis:Recurring/Interval id=1 active=1\nobject 1 Human 0 20 1 0 1\n";
            using (var first = new Devices(Moving))
            using (var second = new Devices(Moving))
            {
                var tracking = TestSystem.RadarGroup("tracking", 1, first.Radar(), first.Camera(new PointF(130, 100)));
                var other = TestSystem.RadarGroup("other", 2, second.Radar(), second.Camera(new PointF(130, 100)));
                using (var system = new TestSystem(tracking, other))
                {
                    // Writes both groups each time so that neither drops out of the configuration,
                    // then refreshes only the given one.
                    void Refresh(Telvonex.RadarTracker.Configuration.ControlGroup group)
                    {
                        system.WriteConfiguration(tracking, other);
                        Assert.Equal(HttpStatusCode.NoContent, system.Post("refreshgroup?id=" + group.Id));
                    }

                    first.WaitForCommand(RecoveryTests.IsContinuousMove, "the camera of the first group is driven");
                    other.CameraList[0].IsMaintenance = true;
                    Refresh(other);
                    Refresh(tracking);
                    // Moves sent before the hold took effect get one second to arrive and are then
                    // drained, so the 4 s check below sees only new commands.
                    Thread.Sleep(1000);
                    while (first.Output.TryDequeue(out _))
                    {
                    }

                    Thread.Sleep(4000);
                    Assert.DoesNotContain(first.Output, RecoveryTests.IsContinuousMove);

                    // Only the other group is refreshed when its camera leaves maintenance, yet
                    // the first group's camera must be driven again.
                    other.CameraList[0].IsMaintenance = false;
                    Refresh(other);
                    first.WaitForCommand(RecoveryTests.IsContinuousMove, "the camera of the first group is driven again");
                }
            }
        }
    }
}
