/*
 * Consumes radar event messages and exposes a nullable off-schedule flag, a high-alarm flag and
 * the scenario list, configured from a control group.
 */
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat.Events;
using Telvonex.RadarTracker.ObjectAnalysis;
using System.Collections.Generic;

namespace Telvonex.RadarService.Radar
{
    interface IRadarEventService
    {
        bool? IsOffSchedule { get; }

        bool IsRadarAlarmHigh { get; }

        IList<Scenario> Scenarios { get; }

        void HandleEvents(EventMessage eventMessage);

        void UpdateConfiguration(Telvonex.RadarTracker.Configuration.ControlGroup group);
    }
}
