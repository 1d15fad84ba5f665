/*
 * Helpers that assemble the running system for the tests. Devices starts the device simulator
 * under mono on two free loopback ports with a scenario file, queues its standard output and
 * builds radar and camera units that point at it. TestSystem sets the static
 * UserSettings.Parameters, writes the configuration file, then starts the SignalR server and the
 * GroupManagerService. It also gives tests HTTP get, post and polling against the service URL. The
 * static helpers FreePort, WaitUntil, Group and Status are used without an instance too.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using Telvonex.RadarService.ControlGroup;
using Telvonex.RadarService.ControlGroup.Configuration;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Network;
using Telvonex.RadarTracker.Service.Communication.SignalR;
using Telvonex.RadarTracker.Tracking;
using Xunit;

namespace RadarTrackingService.Tests
{
    /// <summary>
    ///     The stand-in devices (stubs/DeviceSimulator) in their own process, on free loopback ports.
    /// </summary>
    internal sealed class Devices : IDisposable
    {
        public const string User = "operator";
        public const string Password = "secret";
        private readonly string scenarioFile = Path.GetTempFileName();
        private Process process;

        public Devices(string scenario)
        {
            File.WriteAllText(scenarioFile, scenario);
            // Ports are picked before Start so Radar and Camera can point at them, and they stay
            // the same across Stop and Start.
            RadarPort = TestSystem.FreePort();
            CameraPort = TestSystem.FreePort();
            Start();
        }

        public int RadarPort { get; }

        public int CameraPort { get; }

        /// <summary>
        /// Holds every stdout line of the simulator, including the null Data that Process delivers
        /// at end of stream, which is why readers skip nulls.
        /// </summary>
        public ConcurrentQueue<string> Output { get; } = new ConcurrentQueue<string>();

        public void Start()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/DeviceSimulator/bin/Debug/net48/DeviceSimulator.exe");
            process = Process.Start(new ProcessStartInfo("mono",
                $"\"{exe}\" --radar {RadarPort} --camera {CameraPort} --user {User} --password {Password} \"{scenarioFile}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.OutputDataReceived += (sender, e) => Output.Enqueue(e.Data);
            process.BeginOutputReadLine();
            // Start returns once at least two lines mention listening, one from the radar and one
            // from the camera; otherwise WaitUntil fails after 60 seconds.
            TestSystem.WaitUntil(() => Output.Count(line => line != null && line.Contains("listening")) >= 2, "the devices listen");
        }

        /// <summary>
        /// Emptying Output after exit means a later WaitForCommand only sees lines written after
        /// the next Start.
        /// </summary>
        public void Stop()
        {
            process.Kill();
            process.WaitForExit();
            while (Output.TryDequeue(out _))
            {
            }
        }

        /// <summary>
        /// Matches any line since the last Stop, so a command already logged satisfies the wait at
        /// once.
        /// </summary>
        public void WaitForCommand(Func<string, bool> match, string what)
        {
            TestSystem.WaitUntil(() => Output.Any(line => line != null && match(line)), what);
        }

        /// <summary>
        /// The serial number RADAR plus port is the device Id the status reports. The password
        /// defaults to the one the simulator is started with.
        /// </summary>
        public TrackerUnit Radar(string password = Password)
        {
            return new TrackerUnit
            {
                Id = Guid.NewGuid(),
                Name = "Radar",
                Device = new Device { SerialNumber = "RADAR" + RadarPort, Host = "127.0.0.1", HttpPort = RadarPort, Account = new Account { UserName = User, Password = password } }
            };
        }

        public TrackerUnit Camera(PointF position)
        {
            return new TrackerUnit
            {
                Id = Guid.NewGuid(),
                Name = "Camera",
                IsPtzSupported = true,
                MapPosition = position,
                Height = 6,
                Device = new Device { SerialNumber = "PTZ" + CameraPort, Host = "127.0.0.1", HttpPort = CameraPort, Account = new Account { UserName = User, Password = Password } }
            };
        }

        /// <summary>
        /// Kills the simulator without waiting for exit, then deletes the scenario file.
        /// </summary>
        public void Dispose()
        {
            process.Kill();
            File.Delete(scenarioFile);
        }
    }

    /// <summary>
    ///     The service as RadarTrackingMain joins it: the client interface and the group manager over a configuration file.
    /// </summary>
    internal sealed class TestSystem : IDisposable
    {
        private readonly SignalRServer server = new SignalRServer();
        private readonly WebClient client = new WebClient();

        /// <summary>
        /// Parameters come first because WriteConfiguration reads ConfigurationFile from them; the
        /// group manager starts only after that file exists.
        /// </summary>
        public TestSystem(params ControlGroup[] groups)
        {
            UserSettings.Parameters = new Parameters
            {
                ServiceUrl = $"http://localhost:{FreePort()}/",
                ConfigurationFile = Path.GetTempFileName()
            };
            WriteConfiguration(groups);
            server.Start();
            GroupManager = new GroupManagerService(new ConfigurationManager());
            GroupManager.Start();
        }

        public GroupManagerService GroupManager { get; }

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port; the listener is stopped and only
        /// the number is returned.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 200 ms and checks the timeout only after a false result, so a condition that
        /// is true at first returns without sleeping. With 60 seconds it fails after about 300
        /// polls, and the message carries lastAnswer's text.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what, int seconds = 60, Func<string> lastAnswer = null)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "Timed out waiting until " + what + "; last answer: " + lastAnswer?.Invoke());
                Thread.Sleep(200);
            }
        }

        public static ControlGroup Group(string name, int priority, params TrackerUnit[] cameras)
        {
            return new ControlGroup { Id = Guid.NewGuid(), Name = name, Priority = priority, Schedule = new Schedule { Id = "1" }, UseSchedule = true, CameraList = cameras.ToList() };
        }

        /// <summary>
        ///     A group whose radar stands at (100, 100) on a map of scale 2, looking along the map's x axis.
        /// </summary>
        public static ControlGroup RadarGroup(string name, int priority, TrackerUnit radar, params TrackerUnit[] cameras)
        {
            // The radar unit passed in is changed in place.
            radar.MapPosition = new PointF(100, 100);
            radar.MapRotation = 90;
            var group = Group(name, priority, cameras);
            group.RadarList.Add(radar);
            group.Map = new Map { Scale = 2 };
            return group;
        }

        public void WriteConfiguration(params ControlGroup[] groups)
        {
            using (var stream = File.Create(UserSettings.Parameters.ConfigurationFile))
            {
                new XmlSerializer(typeof(TrackerConfiguration)).Serialize(stream, new TrackerConfiguration { ControlGroups = groups.ToList() });
            }
        }

        public XElement Get(string path)
        {
            // The reply is parsed as XML, so an HTTP error or a non-XML body throws.
            return XElement.Parse(client.DownloadString(UserSettings.Parameters.ServiceUrl + path));
        }

        public XElement WaitFor(string path, Func<XElement, bool> condition, string what, int seconds = 60)
        {
            XElement answer = null;
            // answer is captured so a timeout message shows the last reply; exceptions from Get
            // are not caught and fail the test.
            WaitUntil(() => condition(answer = Get(path)), what, seconds, () => answer?.ToString());
            return answer;
        }

        public HttpStatusCode Post(string path, string body = "")
        {
            // Any successful upload is reported as NoContent whatever the real status. Error
            // responses give their own code, and a WebException with no response, such as a
            // refused connection, propagates.
            try
            {
                client.UploadString(UserSettings.Parameters.ServiceUrl + path, body);
                return HttpStatusCode.NoContent;
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                return response.StatusCode;
            }
        }

        public static string Status(XElement status, string deviceId)
        {
            // Returns null when no Device has this Id or it lacks a Status attribute.
            return status.Descendants("Device").FirstOrDefault(d => (string)d.Attribute("Id") == deviceId)?.Attribute("Status")?.Value;
        }

        public void Dispose()
        {
            // Stops the group manager before the server; UserSettings.Parameters is left as set.
            GroupManager.Stop();
            server.Stop();
            client.Dispose();
            File.Delete(UserSettings.Parameters.ConfigurationFile);
        }
    }
}
