/*
 * Checks how groups share devices. The event queue hands out events by group priority, and the
 * device manager leases a camera to one group at a time. Two groups with their own radars both
 * reach a camera they share.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using Telvonex.RadarService.ControlGroup.Device;
using Telvonex.RadarService.ControlGroup.Processing;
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

            // Priority 1 comes before 2, and equal priorities keep their arrival order; the first
            // read drains the queue, so the second read is empty.
            Assert.Equal(new[] { "b", "d", "a", "c" }, events.GetEventData(CancellationToken.None).ToArray());
            Assert.Empty(events.GetEventData(CancellationToken.None));
        }

        [Fact]
        public void StrongerGroupTakesTheCameraAndAnExpiredLeaseFreesIt()
        {
            // The manager is a single shared instance, so a fresh serial keeps this test's leases
            // apart from those of other tests.
            var devices = DeviceManagerService.Instance;
            var serial = Guid.NewGuid().ToString();
            var weak = Guid.NewGuid();
            var strong = Guid.NewGuid();
            var weakest = Guid.NewGuid();

            Assert.True(devices.IsCameraAvailableForTracking(2, serial, weak));
            // While the priority-2 lease is fresh, the priority-1 group is refused and the holder
            // may renew.
            Assert.False(devices.IsCameraAvailableForTracking(1, serial, strong));
            Assert.True(devices.IsCameraAvailableForTracking(2, serial, weak));

            Thread.Sleep(1500);
            // After 1.5 s without renewal the priority-1 group takes the camera and both others
            // are refused; once that lease has gone 3.5 s unrenewed, priority 3 gets it.
            Assert.True(devices.IsCameraAvailableForTracking(1, serial, strong));
            Assert.False(devices.IsCameraAvailableForTracking(2, serial, weak));
            Assert.False(devices.IsCameraAvailableForTracking(3, serial, weakest));

            Thread.Sleep(3500);
            Assert.True(devices.IsCameraAvailableForTracking(3, serial, weakest));
        }

        [Fact]
        public void TwoGroupsWithTheirOwnRadarsDriveTheCameraTheyShare()
        {
            using (var first = new Devices(RecoveryTests.Scenario))
            using (var second = new Devices(RecoveryTests.Scenario))
            {
                var camera = first.Camera(new PointF(130, 100));
                using (new TestSystem(TestSystem.RadarGroup("strong", 1, first.Radar(), camera), TestSystem.RadarGroup("weak", 2, second.Radar(), camera)))
                {
                    // A pan-tilt of 0,0 does not count, so neither stop moves nor zoom-only moves
                    // satisfy the wait.
                    first.WaitForCommand(line => line.Contains("continuouspantiltmove=") && !line.Contains("continuouspantiltmove=0,0&"), "the shared camera is driven");
                }
            }
        }
    }
}
