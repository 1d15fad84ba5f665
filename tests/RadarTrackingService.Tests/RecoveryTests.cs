/*
 * Runs the service against simulated radar and camera devices and checks three cases. The devices
 * reconnect after their streams stop, refused radar credentials show in status, and camera control
 * resumes once a refused operator account works again. Group and Refresh build and apply
 * configurations that hold a single group. IsContinuousMove is also used by the command and device
 * sharing tests.
 */
using System.Drawing;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Network;
using Telvonex.RadarTracker.Tracking;
using Xunit;

namespace RadarTrackingService.Tests
{
    /// <summary>
    ///     The service recovers from device trouble, each case with its own devices and service.
    /// </summary>
    public class RecoveryTests
    {
        /// <summary>
        /// This device script is also used by the device sharing tests.
        /// </summary>
        internal const string Scenario =
            "event 0 tns1:UserAlarm/tnsaxis:Recurring/Interval id=1 active=1\n" +
            "object 1 Human 0 20 0 0 1\n";

        private const string StopMove = "continuouspantiltmove=0,0&continuouszoommove=0";

        private static ControlGroup Group(TrackerUnit radar, params TrackerUnit[] cameras)
        {
            return TestSystem.RadarGroup("recovery", 1, radar, cameras);
        }

        /// <summary>
        /// Tolerates null lines; a line counts only if it holds a continuous pan-tilt move other
        /// than the full stop.
        /// </summary>
        internal static bool IsContinuousMove(string line)
        {
            return line != null && line.Contains("continuouspantiltmove=") && !line.Contains(StopMove);
        }

        [Fact]
        public void RadarAndCameraReconnectAfterTheirStreamsEnd()
        {
            using (var devices = new Devices(Scenario))
            using (var system = new TestSystem(Group(devices.Radar(), devices.Camera(new PointF(130, 100)))))
            {
                // Status names each device by RADAR or PTZ followed by its port.
                var radar = "RADAR" + devices.RadarPort;
                var camera = "PTZ" + devices.CameraPort;
                bool BothConnected(XElement s) => TestSystem.Status(s, radar) == "Connected" && TestSystem.Status(s, camera) == "Connected";

                system.WaitFor("status", BothConnected, "the radar and the camera connect");
                // After Stop, the status must show neither device as Connected; after Start, both
                // must connect again within 90 s.
                devices.Stop();
                system.WaitFor("status", s => TestSystem.Status(s, radar) != "Connected" && TestSystem.Status(s, camera) != "Connected",
                    "the radar and the camera report the lost streams");
                devices.Start();
                system.WaitFor("status", BothConnected, "the radar and the camera reconnect", 90);
            }
        }

        [Fact]
        public void WrongRadarCredentialsAreReported()
        {
            using (var devices = new Devices(Scenario))
            using (var system = new TestSystem(Group(devices.Radar("wrong"))))
            {
                system.WaitFor("status", s => TestSystem.Status(s, "RADAR" + devices.RadarPort) == "CannotGetCredentialsFromRadar",
                    "the radar stream reports the refused credentials (before the filter areas are asked for at 20 s)", 15);
            }
        }

        [Fact]
        public void CameraControlIsHeldWhileTheOperatorAccountIsRefused()
        {
            using (var devices = new Devices(Scenario))
            {
                var camera = devices.Camera(new PointF(130, 100));
                // The camera gets an operator account with working credentials, so changing its
                // password later refuses camera control.
                camera.OperatorAccount = new Account { UserName = Devices.User, Password = Devices.Password };
                var group = Group(devices.Radar(), camera);
                using (var system = new TestSystem(group))
                {
                    devices.WaitForCommand(IsContinuousMove, "the camera is driven");

                    camera.OperatorAccount.Password = "wrong";
                    Refresh(system, group);
                    system.WaitFor("status", s => TestSystem.Status(s, "PTZ" + devices.CameraPort) == "NotAuthorized", "the camera reports the refused operator account");
                    // The output is drained once NotAuthorized shows, so the checks below see only
                    // commands sent while control is held or afterwards.
                    while (devices.Output.TryDequeue(out _))
                    {
                    }

                    camera.OperatorAccount.Password = Devices.Password;
                    Refresh(system, group);
                    devices.WaitForCommand(IsContinuousMove, "the camera is driven again with the operator account that works");
                    // While held, the controller only tries the account with a stop move (the camera refuses all): that comes first.
                    Assert.Contains(StopMove, devices.Output.First(line => line != null && line.Contains("continuouspantiltmove")));
                }
            }
        }

        /// <summary>
        /// Writes a configuration holding only this group and has the service reload it; the
        /// command must answer 204.
        /// </summary>
        private static void Refresh(TestSystem system, ControlGroup group)
        {
            system.WriteConfiguration(group);
            Assert.Equal(HttpStatusCode.NoContent, system.Post("refreshgroup?id=" + group.Id));
        }
    }
}
