/*
 * Runs the service end to end and checks its startup pieces. One test runs the built executable
 * under mono-service against the device simulator, then reads its HTTP status and its log output.
 * Another loads the Parameters.xml and Configuration.xml found beside the tests, and two tests
 * drive the static Log with temporary files. UserSettings.Parameters and Log.Settings are static,
 * so tests that change them put them back.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarService.Service;
using Telvonex.RadarTracker.Configuration;
using Xunit;

namespace RadarTrackingService.Tests
{
    public class ServiceTests
    {
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void StartsAndStopsUnderMonoService()
        {
            // Each run gets a fresh folder under the temp path, so the copied executable, its XML
            // files and the lock file cannot clash with another run.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var lockFile = Path.Combine(folder, "service.lock");
            var port = TestSystem.FreePort();
            var output = new StringBuilder();
            using (var devices = new Devices(TrackingFixture.Scenario))
            {
                File.Copy(Path.Combine(BaseDirectory, "RadarTrackingService.exe"), Path.Combine(folder, "RadarTrackingService.exe"));
                var group = TestSystem.Group("service", 1, devices.Camera(new PointF(0, 0)));
                group.RadarList.Add(devices.Radar());
                Serialize(Path.Combine(folder, "Configuration.xml"), new TrackerConfiguration { ControlGroups = { group } });
                // Parameters.xml names a free port for the HTTP interface and the absolute path of
                // the Configuration.xml written just above.
                Serialize(Path.Combine(folder, "Parameters.xml"), new Parameters { ServiceUrl = $"http://localhost:{port}/", ConfigurationFile = Path.Combine(folder, "Configuration.xml") });

                // mono-service writes the hosted process id into the lock file given by -l, and
                // the test later reads that id to stop the service. Standard output is redirected
                // so the log can be checked at the end.
                var service = Process.Start(new ProcessStartInfo("mono-service", $"--debug -l:{lockFile} RadarTrackingService.exe")
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                // Output lines arrive on another thread, so appends happen under a lock on the
                // builder.
                service.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
                service.BeginOutputReadLine();

                using (var client = new WebClient())
                {
                    TestSystem.WaitUntil(() =>
                    {
                        try
                        {
                            // DownloadString throws WebException until the service listens, and
                            // that poll counts as not ready. Ready means the radar, whose device
                            // Id is RADAR plus its port, reports Connected.
                            return TestSystem.Status(XElement.Parse(client.DownloadString($"http://localhost:{port}/status")), "RADAR" + devices.RadarPort) == "Connected";
                        }
                        catch (WebException)
                        {
                            return false;
                        }
                    }, "the service reports its radar", 60, () => output.ToString());
                }

                // kill without a signal option sends SIGTERM to the id from the lock file, and
                // mono-service treats that as a stop request.
                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                Assert.True(service.WaitForExit(60000), "the service stops");
            }

            var log = output.ToString();
            // The log must echo the ServiceUrl from Parameters.xml and show both the start and the
            // stop message.
            Assert.Contains("<ServiceUrl>http://localhost:" + port, log);
            Assert.Contains("INFO Service started", log);
            Assert.Contains("INFO Service stopped", log);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ShippedSettingsAndConfigurationLoad()
        {
            var service = new TrackerConfigurationService();

            // LoadParametersFromXml fills the static UserSettings.Parameters, which the assertions
            // below read; the configuration is returned instead.
            service.LoadParametersFromXml(Path.Combine(BaseDirectory, "Parameters.xml"));
            var configuration = service.LoadConfigurationFromXml(Path.Combine(BaseDirectory, "Configuration.xml"));

            // These expectations mirror the XML files copied to the output folder and must change
            // with them.
            Assert.Equal("http://localhost:8095/", UserSettings.Parameters.ServiceUrl);
            Assert.Equal(200, UserSettings.Parameters.TrackingParameters.MaxTrackingDistance);
            Assert.Equal(Path.Combine(BaseDirectory, "Configuration.xml"), UserSettings.Parameters.ConfigurationFile);
            var group = configuration.ControlGroups.Single();
            Assert.True(group.VerifyControlGroupHasRadar());
            Assert.Equal("1", group.Schedule.Id);
            Assert.Equal(8082, group.CameraList.Single().Device.HttpPort);
            Assert.Equal(6, group.CameraList.Single().Height);
            UserSettings.Parameters = new Parameters();
        }

        [Fact]
        public void LogsPerformanceFiguresOrWarnsWithoutCounters()
        {
            var file = Path.GetTempFileName();
            Log.Settings = new LogSettings(file, 100, 2, 3);
            // Either outcome passes: where performance counters can be read, Measure logs
            // ProcessorTime at DEBUG, and otherwise the system monitor warning appears.
            using (var monitor = new PerformanceMonitor())
            {
                monitor.Init();
                monitor.Measure();
            }

            // Log.Settings is static; it is reset before the file is read and removed.
            Log.Settings = null;
            var log = File.ReadAllText(file);
            Assert.True(log.Contains("DEBUG ProcessorTime:") || log.Contains("WARN Failed to initiate system monitor"), log);
            File.Delete(file);
        }

        [Fact]
        public void StartsLoggingToStandardOutputWhenTheLogFolderCannotBeMade()
        {
            var file = Path.GetTempFileName();
            // The temp path is a file, so no log folder can be created beneath it. The test has no
            // assertion and passes as long as Log.Info returns without throwing.
            Log.Settings = new LogSettings(Path.Combine(file, "logs", "service.log"), 100, 2, 2);
            Log.Info("Logging goes on without a log file");
            Log.Settings = null;
            File.Delete(file);
        }

        /// <summary>
        /// Writes value as XML with an XmlSerializer for T, replacing any existing file.
        /// </summary>
        private static void Serialize<T>(string file, T value)
        {
            using (var stream = File.Create(file))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
        }
    }
}
