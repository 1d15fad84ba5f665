/*
 * Runs the service body on the worker thread. It starts the SignalR server and the group manager,
 * then polls once per second until Abort sets the event. Each pass takes a performance measurement
 * and sends a "Service Running" event with group metrics every 24 hours. On exit it stops the
 * group manager and then the server.
 */
using System;
using System.Threading;
using Telvonex.ApplicationTracking;
using Telvonex.RadarService.ControlGroup;
using Telvonex.RadarService.ControlGroup.Configuration;
using Telvonex.RadarTracker.Service.Communication.SignalR;

namespace Telvonex.RadarService.Service
{
    public static class RadarTrackingMain
    {
        private static readonly TimeSpan TrackingInterval = TimeSpan.FromHours(24);
        private static readonly PerformanceMonitor PerformanceMonitor = new PerformanceMonitor();

        /// <summary>
        /// Back-dating by the interval minus 30 seconds makes the first running event fire about 30
        /// seconds after this class initializes, not 24 hours later.
        /// </summary>
        private static DateTime LastTrackingEvent = DateTime.Now - TrackingInterval + TimeSpan.FromSeconds(30);
        private static readonly AutoResetEvent AbortEvent = new AutoResetEvent(false);

        /// <summary>
        ///     Main loop which monitors for abort signals.
        /// </summary>
        public static void RadarTrackingMainLoop()
        {
            // Clears any earlier signal so the wait below starts unsignaled.
            AbortEvent.Reset();

            var signalRServer = new SignalRServer();
            signalRServer.Start();

            using (var groupManagerService = new GroupManagerService(new ConfigurationManager()))
            {
                groupManagerService.Start();
                PerformanceMonitor.Init();

                // WaitOne returns false on its 1000 ms timeout, so the body runs about once a
                // second until Abort sets the event.
                while (!AbortEvent.WaitOne(1000))
                {
                    PerformanceMonitor.Measure();

                    var timeSinceLast = DateTime.Now - LastTrackingEvent;
                    if (timeSinceLast > TrackingInterval)
                    {
                        LastTrackingEvent = DateTime.Now;
                        TrackerFactory.Instance.TrackEvent("Service Running", metrics: groupManagerService.GetMetrics());
                    }
                }

                groupManagerService.Stop();
            }

            signalRServer.Stop();

            AbortEvent.Dispose();
        }

        public static void Abort()
        {
            AbortEvent.Set();
        }
    }
}
