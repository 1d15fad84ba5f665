using System;
using System.ComponentModel;
using System.Threading;
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;

namespace Telvonex.RadarService.Service
{
    public class RadarTrackingService : System.ServiceProcess.ServiceBase
    {
        private IContainer components;
        private Thread workerThread;

        public RadarTrackingService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the service from a console, with null start arguments.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);

            // Wait for an abort command before closing the application.
            Console.WriteLine("Press any key to stop the services and end the process...");
            Console.ReadKey();

            Console.WriteLine("Stopping service");
            OnStop();
        }

        /// <summary>
        ///     ServiceBase Override to start the service
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Log.Info("Service started");

            // Start a thread where the rest of the service is run because our serivce is blocking
            workerThread = new Thread(RadarTrackingMain.RadarTrackingMainLoop);
            workerThread.Start();
        }

        protected override void OnStop()
        {
            // Indicate to stop the main loop in a controlled mode
            RadarTrackingMain.Abort();

            // Wait for the thread to stop or abort, max 120 seconds (should really never be the case)
            if (!workerThread.Join(TimeSpan.FromSeconds(120)))
            {
                TrackerFactory.Instance.TrackError("Service Thread Stop Timeout");
            }

            Log.Info("Service stopped");
        }

        /// <summary>
        ///     Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is null unless something assigns it; InitializeComponent does not.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            
            base.Dispose(disposing);
        }

        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "TELVONEX Radar Autotracking for PTZ";
        }
    }
}
