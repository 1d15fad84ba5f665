/*
 * Produces simulated radar metadata at about 10 Hz from an AnalyticsStreamSimulator set up from
 * the debug simulation parameters. Run builds the simulator and its object area, then enables a
 * timer whose callback parses each generated frame with the metadata service and raises this
 * class's OnRadarMetadata. Stop disables the timer and unhooks the callback. Metadata raised by
 * the base reader is passed on only when it has no VideoAnalytics.
 */
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Metadata;
using Telvonex.RadarTracker.Mockup;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Timers;

namespace Telvonex.RadarService.Communication
{
    /// <summary>
    /// Class creates radar metadata events using built-in simulator
    /// </summary>
    internal class RadarMetadataSimulator : RadarMetadataReader
    {
        AnalyticsStreamSimulator simulator;

        IMetadataService metadataService = new MetadataService();

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so subscribers receive
        /// events off the caller's thread.
        /// </summary>
        Timer simulationTimer = new Timer(100); // 10Hz

        public RadarMetadataSimulator(TrackerUnit radar) : base(radar)
        {
            base.OnRadarMetadata += RadarMetadataSimulator_OnRadarMetadata;
        }

        public override event MetadataEventHandler OnRadarMetadata;

        /// <summary>
        /// The simulator must exist before the timer fires, which is why it is built here before
        /// the timer is enabled.
        /// </summary>
        public override void Run()
        {
            // simulate
            simulator = new AnalyticsStreamSimulator(
                UserSettings.Parameters.DebugParameters.SimulationParameters.MinNumObjects,
                UserSettings.Parameters.DebugParameters.SimulationParameters.MaxNumObjects,
                UserSettings.Parameters.DebugParameters.SimulationParameters.MaxVelocity
            );

            simulator.ObjectArea = new RectangleF(
                UserSettings.Parameters.DebugParameters.SimulationParameters.ObjectAreaLocation,
                UserSettings.Parameters.DebugParameters.SimulationParameters.ObjectAreaSize
            );

            simulationTimer.Elapsed += SimulatorCallback;
            simulationTimer.Enabled = true;

            base.Run();
        }

        public override void Stop()
        {
            simulationTimer.Enabled = false;
            simulationTimer.Elapsed -= SimulatorCallback;
            base.Stop();
        }

        private void SimulatorCallback(object sender, EventArgs e)
        {
            var metadataDocument = simulator.GetNextFrame();

            // A null frame is parsed as an empty stream, so the metadata service decides how an
            // empty document is handled.
            var metadataStream = metadataService.Read(new MemoryStream(Encoding.UTF8.GetBytes(metadataDocument ?? string.Empty)));

            OnRadarMetadata?.Invoke(this, new MetadataEventArgs(metadataStream));
        }

        /// <summary>
        /// Base metadata that carries VideoAnalytics is dropped here, so only simulated frames
        /// supply analytics.
        /// </summary>
        private void RadarMetadataSimulator_OnRadarMetadata(object sender, MetadataEventArgs e)
        {
            if (e.MetadataStream.VideoAnalytics == null)
            {
                OnRadarMetadata?.Invoke(this, new MetadataEventArgs(e.MetadataStream));
            }
        }
    }
}
