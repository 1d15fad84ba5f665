using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using Telvonex.RadarService.ControlGroup.Device;
using Telvonex.RadarService.ControlGroup.Processing;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Tracking;
using Xunit;

namespace RadarTrackingService.Tests
{
    public class DeviceSharingTests
    {
        [Fact]
        public void EventsAreHandedOutByGroupPriorityInArrivalOrder()
        {
            var events = new ProcessEventsService<string>();
            events.AddEventWithPriority(2, "a");
            events.AddEventWithPriority(1, "b");
            events.AddEventWithPriority(2, "c");
            events.AddEventWithPriority(1, "d");

            Assert.Equal(new[] { "b", "d", "a", "c" }, events.GetEventData(CancellationToken.None).ToArray());
            Assert.Empty(events.GetEventData(CancellationToken.None));
        }

        [Fact]
        public void StrongerGroupTakesTheCameraAndAnExpiredLeaseFreesIt()
        {
            var devices = DeviceManagerService.Instance;
            var serial = Guid.NewGuid().ToString();
            var weak = Guid.NewGuid();
            var strong = Guid.NewGuid();
            var weakest = Guid.NewGuid();

            Assert.True(devices.IsCameraAvailableForTracking(2, serial, weak));
            Assert.False(devices.IsCameraAvailableForTracking(1, serial, strong));
            Assert.True(devices.IsCameraAvailableForTracking(2, serial, weak));

            Thread.Sleep(1500);
            Assert.True(devices.IsCameraAvailableForTracking(1, serial, strong));
            Assert.False(devices.IsCameraAvailableForTracking(2, serial, weak));
            Assert.False(devices.IsCameraAvailableForTracking(3, serial, weakest));

            Thread.Sleep(3500);
            Assert.True(devices.IsCameraAvailableForTracking(3, serial, weakest));
        }

        [Fact]
        public void TwoGroupsWithTheirOwnRadarsDriveTheCameraTheyShare()
        {
            const string scenario = "event 0 tns1:UserAlarm/tnsaxis:Recurring/Interval id=1 active=1\nobject 1 Human 0 20 0 0 1\n";
            using (var first = new Devices(scenario))
            using (var second = new Devices(scenario))
            {
                var camera = first.Camera(new PointF(130, 100));
                using (new TestSystem(Group("strong", 1, first.Radar(), camera), Group("weak", 2, second.Radar(), camera)))
                {
                    first.WaitForCommand(line => line.Contains("continuouspantiltmove=") && !line.Contains("continuouspantiltmove=0,0&"), "the shared camera is driven");
                }
            }
        }

        private static ControlGroup Group(string name, int priority, TrackerUnit radar, TrackerUnit camera)
        {
            radar.MapPosition = new PointF(100, 100);
            radar.MapRotation = 90;
            var group = TestSystem.Group(name, priority, camera);
            group.RadarList.Add(radar);
            group.Map = new Map { Scale = 2 };
            return group;
        }
    }
}
