/*
 * Runs as the service worker thread. It creates a ServiceControlGroupManager, sleeps with no
 * timeout until the thread is interrupted, then stops the manager.
 */
using System.Threading;
using Telvonex.RadarTracker.Tracking;
using Telvonex.RadarTracker.Radar.Analytics;
using Telvonex.RadarTracker.Video.Analytics;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Radar.ImageUtility;

namespace Telvonex.RadarService
{
    public class RadarTrackingMain
    {   public static void RadarTrackingMainLoop()
        {
            Telvonex.RadarService.ControlGroup.ServiceControlGroupManager trackingManager = new Telvonex.RadarService.ControlGroup.ServiceControlGroupManager();

            try
            {
                // Thread.Interrupt from OnStop makes this sleep throw ThreadInterruptedException,
                // which is the normal way out.
                Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            catch (System.Threading.ThreadInterruptedException)
            {
                Log.Debug("RadarTrackingMainLoop interrupted");
            }
           
            trackingManager.Stop();
        }

    }
}
