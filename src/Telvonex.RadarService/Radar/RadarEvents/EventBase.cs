/*
 * Base for radar event handlers: IsActive decides whether a message matches, and the virtual
 * properties expose what a handler extracted from it. IsAlarm checks for the radar motion alarm
 * topic as a substring.
 */
using Telvonex.RadarTracker.MetadataFormat.Events;

namespace Telvonex.RadarService.Radar.RadarEvents
{
  internal abstract class EventBase
  {
    private const string RadarMotionAlarmTopic = "tnsaxis:RadarSource/MotionAlarm";

    public abstract bool IsActive(EventMessage eventMessage);

    protected static bool IsAlarm(EventMessage eventMessage)
    {
      return eventMessage.Topic.Contains(RadarMotionAlarmTopic);
    }

    public virtual EventType EventType { get; set; }

    public virtual int ObjectId { get; set; }

    public virtual int ProfileId { get; set; }

    public virtual (bool set, string value) CurrentState { get; set; }
  }
}
