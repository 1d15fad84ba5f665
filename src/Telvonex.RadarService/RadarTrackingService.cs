/*
 * Windows service host. OnStart launches the tracking main loop on its own thread. OnStop
 * interrupts that thread and waits for it to finish, so a stop returns only after the manager has
 * stopped. OnDebug runs the same start and stop from a console, stopping on a key press.
 */
using System;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;
using System.Threading;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarService.Service;

namespace Telvonex.RadarService
{
    public class RadarTrackingService : ServiceBase
    {
        private Thread workerThread;
        private System.ComponentModel.IContainer components;

        public RadarTrackingService()
        {
            InitializeComponent();
        }

        public void OnDebug()
        {
            OnStart(null);
            Console.WriteLine("Press any key to stop the services and end the process...");
            Console.ReadKey();
            Console.WriteLine("Stopping service");
            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            this.workerThread = new Thread(RadarTrackingMain.RadarTrackingMainLoop);
            this.workerThread.Start();
        }

        protected override void OnStop()
        {    
            // If the thread has not yet reached its sleep, the interrupt is delivered when it next
            // blocks. Join then waits for trackingManager.Stop to finish.
            this.workerThread.Interrupt();
            this.workerThread.Join();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service name is set here, before the instance is passed to ServiceBase.Run.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "TELVONEX Radar Autotracking for PTZ";
        }
    }
}
