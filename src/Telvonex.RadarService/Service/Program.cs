/*
 * Main is the service entry point, and its order of steps matters. It starts logging under the
 * service name, then loads parameters from the XML file when one exists. Only after that does it
 * set the log file, size cap and level, since the level is read from the loaded UserSettings. Next
 * it installs the unhandled-exception handler, starts usage tracking, applies TLS and certificate
 * validation, and turns on service recovery. Finally it hands control to ServiceBase.Run, which
 * blocks while the service runs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Network;
using Telvonex.RadarTracker.Util;
using Log = Telvonex.LoggerRegistryConfig.Log;

namespace Telvonex.RadarService.Service
{
    public static class Program
    {
        private const string ServiceName = "TELVONEX Radar Autotracking for PTZ";

        private const int LogFileSizeKb = 10000;
        private const int MaxNumberOfLogFiles = 10;

        private static readonly string LogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Telvonex Communications", "Components", "DebugLogs", "TELVONEX_Radar_Autotracking_for_PTZ.log");

        public static void Main()
        {
            Log.Init("RadarTrackingService", ServiceName);
            LoadParameters();
            // The log level is 3 when debug logging is enabled in the loaded parameters, otherwise
            // 2; files rotate at 10000 KB with up to 10 kept.
            Log.Settings = new LogSettings(LogFilePath, LogFileSizeKb, MaxNumberOfLogFiles, UserSettings.Parameters.DebugParameters.EnableDebugLogging ? 3 : 2);
            Log.Info($"Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            ApplicationTrackingHelper.Init();
            TrackerFactory.Instance.TrackEvent("Service Started");

            InitNetworkSettings();

            EnableServiceRecovery();

            System.ServiceProcess.ServiceBase.Run(new RadarTrackingService());
        }

        private static void InitNetworkSettings()
        {
            TlsSetting.EnableTlsSetting();

            System.Net.ServicePointManager.ServerCertificateValidationCallback = CertificateValidationService.Callback;
        }

        /// <summary>
        /// XML exceptions are only reported to tracking as a configuration error and are not
        /// logged. Any other exception is logged and tracked, and the empty catch keeps a failure
        /// there from throwing out of the handler.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var unhandledException = (Exception) e.ExceptionObject;
            if (unhandledException is System.Xml.XmlException)
            {
                TrackerFactory.Instance.TrackError("Configuration XML Error", unhandledException);
            }
            else
            {
                try
                {
                    Log.Error($"Unhandled error occured {unhandledException}");
                    TrackerFactory.Instance.TrackException(unhandledException);
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch
                {
                }
            }
        }

        private static void LoadParameters()
        {
            ITrackerConfigurationService trackerConfigurationService = new TrackerConfigurationService();
            // If the file is missing, UserSettings keeps whatever values it already holds. A load
            // failure is reported to tracking and not rethrown, so the service still starts.
            if (File.Exists(Parameters.ParameterFile))
            {
                try
                {
                    trackerConfigurationService.LoadParametersFromXml(Parameters.ParameterFile);
                    Log.Info("Settings:\n{0}", UserSettings.Parameters);
                }
                catch (Exception exception)
                {
                    TrackerFactory.Instance.TrackError("Parameter Load Failed", exception);
                }
            }
        }

        [SuppressMessage("CodeQuality", "IDE0051:Remove unused private members", Justification = "Used in Release configuration")]
        private static void EnableServiceRecovery()
        {
            // A failure to set up recovery is reported to tracking and then ignored, so startup
            // continues.
            try
            {
                var serviceManager = new ServiceManager(ServiceName);
                serviceManager.EnableRecovery();
            }
            catch (Exception exception)
            {
                TrackerFactory.Instance.TrackError("Enable Service Recovery Failed", exception);
            }
        }
    }
}
