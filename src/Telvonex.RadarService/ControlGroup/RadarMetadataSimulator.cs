/*
 * Produces synthetic radar metadata so the service can run without a radar. Start builds an
 * AnalyticsStreamSimulator from the debug simulation settings and starts a 100 ms timer. It then
 * blocks until Stop signals. On each timer tick a generated frame is parsed into a MetadataStream
 * and raised with no exclude areas.
 */
using System;
using System.Drawing;
using System.Timers;
using System.Text;
using System.IO;
using System.Threading;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Metadata;
using Telvonex.RadarTracker.Mockup;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;


namespace Telvonex.RadarService.ControlGroup
{
    public class RadarMetadataSimulator : IRadarMetadata
    {
        private AnalyticsStreamSimulator simulator;
        private TrackerUnit radar;
        private AutoResetEvent eventHandle;
        /// <summary>
        /// A 100 ms interval gives about ten frames per second. Elapsed runs on thread-pool
        /// threads, not on the thread blocked in Start.
        /// </summary>
        private System.Timers.Timer simulationTimer = new System.Timers.Timer(100);


        private IMetadataService  metadataService = new MetadataService();

        public RadarMetadataSimulator(TrackerUnit radar)
        {
            this.eventHandle = new AutoResetEvent(false);
            this.radar = radar;
        }

        public event RadarDeviceStateChangedDelegate OnRadarDeviceStateChangedDelegate;
        public event RadarMetadataDelegate OnRadarMetadataDelegate;

        public void Start()
        {
            simulator = new AnalyticsStreamSimulator(
                UserSettings.Parameters.DebugParameters.SimulationParameters.MinNumObjects,
                UserSettings.Parameters.DebugParameters.SimulationParameters.MaxNumObjects,
                UserSettings.Parameters.DebugParameters.SimulationParameters.MaxVelocity);

            // Objects are generated inside the rectangle given by the configured location and
            // size.
            simulator.ObjectArea = new RectangleF(
                UserSettings.Parameters.DebugParameters.SimulationParameters.ObjectAreaLocation,
                UserSettings.Parameters.DebugParameters.SimulationParameters.ObjectAreaSize);
            
            simulationTimer.Elapsed += SimulatorCallback;
            simulationTimer.Enabled = true;
            
            if (OnRadarDeviceStateChangedDelegate != null)
            {
                OnRadarDeviceStateChangedDelegate();
            }

            // Blocks the caller the same way the radar reader's Start does, until Stop sets the
            // event.
            eventHandle.WaitOne();
        }

        public void Stop()
        {
            // The timer is disabled and detached before Start is released, so no further frames
            // are raised after Stop.
            simulationTimer.Enabled = false;
            simulationTimer.Elapsed -= SimulatorCallback;
            eventHandle.Set();
        }

        /// <summary>
        /// Unlike the radar reader, this builds a new DeviceState on every call, based only on
        /// whether the radar is configured.
        /// </summary>
        public DeviceState GetRadarDeviceStatus()
        {
            if (radar.IsConfigured)
            {
                return new DeviceState(radar.Device.SerialNumber, DeviceStatus.OK);
            }
            return new DeviceState(radar.Device.SerialNumber, DeviceStatus.NotConfigured);
        }
        private void SimulatorCallback(Object sender, EventArgs e)
        {
            string txtXmlStream = simulator.GetNextFrame();

            // A null frame is read as empty input.
            MetadataStream receive = this.metadataService.Read(new MemoryStream(Encoding.UTF8.GetBytes(txtXmlStream ?? "")));

            if (OnRadarMetadataDelegate != null)
            {
                // Exclude areas are always passed as null here.
                OnRadarMetadataDelegate(receive, null);
            }
        }
    }    
}
