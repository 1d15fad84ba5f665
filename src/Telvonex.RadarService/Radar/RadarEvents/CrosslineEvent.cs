/*
 * Recognizes single and double line-crossing alarms from the radar and reads the object track id
 * and profile id from the message data. IsActive sets ObjectId, ProfileId and EventType as side
 * effects, so they mean something only after it returns true; until then EventType stays Unknown.
 */
#define CODE_ANALYSIS

using System;
using System.Linq;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.MetadataFormat.Events;

namespace Telvonex.RadarService.Radar.RadarEvents
{
  /// <summary>
  ///   Contains the logic for handeling double/single crossline events
  /// </summary>
  internal sealed class CrosslineEvent : EventBase
  {
    private const string ObjectTrackIdKey = "track_id";
    private const string ProfileIdKey = "profile_id";
    private const string DoubleCrossLineEvent = "LinesCrossed";
    private const string SingleCrossLineEvent = "SingleCrossLineCrossed";
    private EventType eventType = EventType.Unknown;

    private int objectId;
    private int profileId;

    public override EventType EventType => eventType;
    public override int ObjectId => objectId;

    public override int ProfileId => profileId;

    public override bool IsActive(EventMessage eventMessage)
    {
      if (!IsAlarm(eventMessage))
      {
        return false;
      }

      // The topic must contain both the radar motion alarm topic and one of the two crossing
      // names.
      if (!eventMessage.Topic.Contains(DoubleCrossLineEvent) &&
          !eventMessage.Topic.Contains(SingleCrossLineEvent))
      {
        return false;
      }
          
      // Keys are matched by prefix without case, so the first key starting with track_id or
      // profile_id is used. A missing key gives a null value, and the parse then fails.
      string objectTrackId = eventMessage.Data.FirstOrDefault(i => i.Key.StartsWith(ObjectTrackIdKey, StringComparison.OrdinalIgnoreCase)).Value;
      if (!int.TryParse(eventMessage.Data.FirstOrDefault(i => i.Key.StartsWith(ProfileIdKey, StringComparison.OrdinalIgnoreCase)).Value, out profileId) || !int.TryParse(objectTrackId, out objectId))
      {
        return false;
      }

      // If both names appear, the double crossing wins.
      eventType = eventMessage.Topic.Contains(DoubleCrossLineEvent) ? EventType.DoubleCrossline : EventType.SingleCrossline;
      Log.Debug("Object {0} crossed lines", objectId);
      return true;
    }
  }
}
