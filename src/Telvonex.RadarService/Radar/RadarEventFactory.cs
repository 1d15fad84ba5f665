/*
 * Yields a new crossline, alarm and schedule handler, in that order, each time the sequence is
 * enumerated, so no handler state carries over between messages.
 */
using System.Collections.Generic;
using Telvonex.RadarService.Radar.RadarEvents;
using Telvonex.RadarTracker.Configuration;

namespace Telvonex.RadarService.Radar
{
  using ControlGroup = Telvonex.RadarTracker.Configuration.ControlGroup;

  internal static class RadarEventFactory
  {
    internal static IEnumerable<EventBase> CreateAllEventHandlers(ControlGroup controlGroup)
    {
      yield return new CrosslineEvent();
      yield return new AlarmEvent(controlGroup);
      yield return new ScheduleEvent();
    }
  }
}
