/*
 * Recognizes recurring-interval schedule messages and reports whether the schedule is active. The
 * schedule id is the first source value, and CurrentState keeps it so RadarEventService can key
 * its schedule table.
 */
using System;
using System.Linq;
using Telvonex.RadarTracker.MetadataFormat.Events;

namespace Telvonex.RadarService.Radar.RadarEvents
{
  internal sealed class ScheduleEvent : EventBase
  {
    private const string ScheduleTopic = "tns1:UserAlarm/tnsaxis:Recurring/Interval";
    private const string ScheduleActiveKey = "active";
    private const string ScheduleActiveValue = "1";
    private (bool set, string value) currentState;

    public override EventType EventType => EventType.Schedule;

    public override (bool set, string value) CurrentState => currentState;

    public override bool IsActive(EventMessage eventMessage)
    {
      if (!eventMessage.Topic.Contains(ScheduleTopic))
      {
        return false;
      }

      // An empty source gives a default pair with a null value, so the message is ignored.
      var scheduleId = eventMessage.Source.FirstOrDefault().Value;
      if (scheduleId == null)
      {
        return false;
      }

      var data = eventMessage.Data;
      if (data == null)
      {
        return false;
      }

      var activeMessage = data.FirstOrDefault(i =>
        i.Key.Equals(ScheduleActiveKey, StringComparison.OrdinalIgnoreCase));

      // CurrentState is set even when no active key exists; such a message counts as inactive
      // because the missing value does not equal 1.
      currentState = (set: true, value: scheduleId);
      return string.Equals(activeMessage.Value, ScheduleActiveValue, StringComparison.OrdinalIgnoreCase);
    }
  }
}
