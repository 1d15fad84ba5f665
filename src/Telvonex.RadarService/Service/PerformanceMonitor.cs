using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Telvonex.LoggerRegistryConfig;

// ReSharper disable RedundantCatchClause

namespace Telvonex.RadarService.Service
{
    /// <summary>
    ///     Monitors the system performance by using Windows performance counters.
    ///     The metrics are logged to a <see cref="Log" /> at two levels:
    ///     - Debug: Logs all available metrics every hour
    ///     - Warn: Additional entries logged every 5 seconds when exceeding the given CPU limit.
    /// </summary>
    internal sealed class PerformanceMonitor : IDisposable
    {
        private const float CriticalProcessorTimeLimit = 75;
        private readonly TimeSpan criticalLogInterval = TimeSpan.FromSeconds(5);
        private readonly TimeSpan normalLogInterval = TimeSpan.FromMinutes(60);
        private PerformanceCounter availableMemoryKbPerformanceCounter;
        private PerformanceCounter applicationProcessorTimePerformanceCounter;

        private DateTime lastMeasurement;

        private PerformanceCounter processorTimePerformanceCounter;
        private PerformanceCounter serviceProcessorTimePerformanceCounter;

        public void Dispose()
        {
            processorTimePerformanceCounter?.Dispose();
            serviceProcessorTimePerformanceCounter?.Dispose();
            applicationProcessorTimePerformanceCounter?.Dispose();
            availableMemoryKbPerformanceCounter?.Dispose();
        }

        /// <summary>
        ///     Initializes the <see cref="PerformanceMonitor" />
        /// </summary>
        public void Init()
        {
            if (!Log.Settings.IsEnable)
            {
                return;
            }

            try
            {
                // Initialize counters
                processorTimePerformanceCounter = CreatePerformanceCounter("Processor", "% Processor Time", "_Total");
                availableMemoryKbPerformanceCounter = CreatePerformanceCounter("Memory", "Available kilobytes", string.Empty);
                serviceProcessorTimePerformanceCounter = CreatePerformanceCounter("Process", "% Processor Time", "RadarTrackingService");
                applicationProcessorTimePerformanceCounter = CreatePerformanceCounter("Process", "% Processor Time", "RadarTrackingTrayApp");
            }
            catch (Exception e)
            {
                Log.Warn("Failed to initiate system monitor. " + e.Message);
                Dispose();
                processorTimePerformanceCounter = null;
                serviceProcessorTimePerformanceCounter = null;
                applicationProcessorTimePerformanceCounter = null;
                availableMemoryKbPerformanceCounter = null;
            }
        }

        /// <summary>
        ///     Logs the current metrics based on defined logging policies.
        /// </summary>
        public void Measure()
        {
            if (processorTimePerformanceCounter == null)
            {
                return;
            }

            try
            {
                var processorTime = processorTimePerformanceCounter.NextValue();
                var availableMemory = availableMemoryKbPerformanceCounter.NextValue() / 1000; // MB
                var serviceProcessorTime = serviceProcessorTimePerformanceCounter.NextValue() / Environment.ProcessorCount;
                float applicationProcessorTime = 0;
                if (PerformanceCounterCategory.InstanceExists("RadarTrackingTrayApp", "Process"))
                {
                    applicationProcessorTime = applicationProcessorTimePerformanceCounter.NextValue() / Environment.ProcessorCount;
                }

                var now = DateTime.Now;
                var sinceLastMeasurement = now - lastMeasurement;
                var isCriticalProcessorLoad = processorTime > CriticalProcessorTimeLimit;

                if (sinceLastMeasurement < normalLogInterval
                    && (!isCriticalProcessorLoad || sinceLastMeasurement < criticalLogInterval))
                {
                    return;
                }

                lastMeasurement = now;

                var processExceptionString = isCriticalProcessorLoad ? "[CPU overloaded] " : string.Empty;
                var performanceMessage = $"ProcessorTime: {processorTime:0} % "
                                       + processExceptionString
                                       + $"(Service: {serviceProcessorTime:0} % "
                                       + $"Application: {applicationProcessorTime:0} %) "
                                       + $"AvailableMemory: {availableMemory:0} MB";


                if (isCriticalProcessorLoad)
                {
                    Log.Warn(performanceMessage);
                }
                else
                {
                    Log.Debug(performanceMessage);
                }
            }
            catch (Exception e)
            {
                lastMeasurement = DateTime.Now;
                Log.Error("Failed to log performance metrics", e);
            }
        }

        /// <summary>
        ///     Used to ensure that a performance counter is initialized before first real measurement is being made.
        ///     Performs this in order to avoid that first value is based on initiation time rather than measurement time.
        ///     It's enough to read the value once on one instance.
        /// </summary>
        /// <exception cref="UnauthorizedAccessException">
        ///     You do not have sufficient security permissions to perform this operation.
        /// </exception>
        /// <exception cref="FormatException">
        ///     This performance counter is not meant to be read by the user. It may hold system data that is not meant to be
        ///     handled.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        ///     This performance counter is categorized as multi-instance.
        /// </exception>
        [SuppressMessage("ReSharper", "RedundantCatchClause", Justification = "Catch clauses kept for documentation purposes")]
        private static PerformanceCounter CreatePerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            PerformanceCounter counter;
            try
            {
                counter = new PerformanceCounter(categoryName, counterName, instanceName, true);
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (FormatException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }

            if (PerformanceCounterCategory.InstanceExists(instanceName, categoryName))
            {
                counter.NextValue();
            }

            return counter;
        }
    }
}
