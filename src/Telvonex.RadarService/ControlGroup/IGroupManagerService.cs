/*
 * Starts and stops group management and reports metrics by name.
 */
using System.Collections.Generic;
using Telvonex.RadarTracker.Configuration;

namespace Telvonex.RadarService.ControlGroup
{
    public interface IGroupManagerService
    {

        void Start();

        void Stop();

        Dictionary<string, double> GetMetrics();
    }
}
