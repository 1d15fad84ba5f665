/*
 * Starts the Windows service process. It initialises logging, then loads user parameters from the
 * XML file when that file exists. It then enables service recovery and hands control to
 * ServiceBase.Run with a RadarTrackingService. A failure while loading parameters or enabling
 * recovery is logged, and startup continues.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Configuration;
using Telvonex.LoggerRegistryConfig;

namespace Telvonex.RadarService
{
    public static class Program
    {
        public static void Main()
        {
            Log.Init("RadarTrackingService", "TELVONEX Radar Autotracking for PTZ");
            LoadParameters();
            EnableServiceRecovery();
            // ServiceBase.Run blocks until the service control manager stops every service passed
            // to it.
            ServiceBase.Run(new ServiceBase[] {  new RadarTrackingService() });
        }

        private static void LoadParameters()
        {
            IConfigurationService configurationService = new ConfigurationService();
            
            // When no parameter file exists, nothing is loaded and nothing is logged.
            if (File.Exists(Parameters.ParameterFile))
            {
                try
                {
                    configurationService.LoadParametersFromXML(Parameters.ParameterFile);
                    Log.Info("Settings:\n{0}", UserSettings.Parameters.ToString());
                }
                catch (Exception exception)
                {
                    Log.Warn("Failed to load parameters from file.", exception);
                }
            }
        }

        private static void EnableServiceRecovery()
        {
            try
            {
                Telvonex.RadarTracker.Service.RadarTrackingService trackerService = new Telvonex.RadarTracker.Service.RadarTrackingService();
                trackerService.EnableRecovery();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to enable service recovery setting. " + ex.Message);
            }
        }
   }
}
