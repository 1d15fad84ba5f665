/*
 * Sets a Windows service's failure recovery by running sc.exe, and throws if the command fails.
 */
using System;
using System.Diagnostics;

namespace Telvonex.RadarTracker.Util
{
    public class ServiceManager
    {
        private readonly string serviceName;

        public ServiceManager(string serviceName)
        {
            this.serviceName = serviceName;
        }

        /// <summary>
        ///     Asks the Windows service manager to restart the service one minute after a failure.
        /// </summary>
        public void EnableRecovery()
        {
            // reset= 86400 seconds clears the failure count after one day; restart/60000 restarts
            // after 60000 ms.
            var startInfo = new ProcessStartInfo("sc.exe", $"failure \"{serviceName}\" reset= 86400 actions= restart/60000")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                // A non-zero exit code from sc.exe becomes an InvalidOperationException that
                // carries the code.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"sc.exe failure returned {process.ExitCode}");
                }
            }
        }
    }
}
