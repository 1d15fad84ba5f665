/*
 * Marks a radar motion alarm message as active only when the group tracks only on alarm and the
 * message data maps active to 1, compared without case. Every other message counts as inactive.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat.Events;

namespace Telvonex.RadarService.Radar.RadarEvents
{
  using ControlGroup = Telvonex.RadarTracker.Configuration.ControlGroup;

  internal sealed class AlarmEvent : EventBase
  {
    private const string AlarmActiveKey = "active";
    private const string AlarmActiveValue = "1";
    private readonly ControlGroup controlGroup;

    public AlarmEvent(ControlGroup controlGroup)
    {
      this.controlGroup = controlGroup;
    }

    public override EventType EventType => EventType.Alarm;
        
    [SuppressMessage("Usage", "RCS1163:Unused parameter.", Justification = "This is how the interface is defined.")]
    public override bool IsActive(EventMessage eventMessage)
    {
      if (!IsAlarm(eventMessage))
      {
        return false;
      }

      // With OnlyTrackOnAlarm off, every alarm message counts as inactive.
      return controlGroup.OnlyTrackOnAlarm &&
             eventMessage.Data.TryGetValue(AlarmActiveKey, out var activeValue) &&
             string.Equals(activeValue, AlarmActiveValue, StringComparison.OrdinalIgnoreCase);
    }
  }
}
