/*
 * Keeps per-group state from radar event messages: crossline scenarios, whether the radar alarm is
 * high, and whether a schedule turns tracking off. HandleEvents runs every message through new
 * handlers from RadarEventFactory and updates that state according to each handler's type. It also
 * records the last active state of every schedule id it sees. UpdateConfiguration swaps the group
 * and recomputes IsOffSchedule from those records, so a newly chosen schedule resolves at once if
 * a message for it has already arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarService.Radar.RadarEvents;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat.Events;
using Telvonex.RadarTracker.ObjectAnalysis;

namespace Telvonex.RadarService.Radar
{
  using ControlGroup = Telvonex.RadarTracker.Configuration.ControlGroup;

  /// <summary>
  ///   Listen for radar streams and update scenarios
  /// </summary>
  public class RadarEventService : IRadarEventService
  {
    private readonly List<Scenario> scenarios;
    /// <summary>
    /// Last reported active state per schedule id, with case-insensitive keys.
    /// </summary>
    private readonly IDictionary<string, bool> scheduleState;
    private ControlGroup controlGroup;
    /// <summary>
    /// Null means unknown: no schedule id is configured, the group is null, or no message for the
    /// schedule has arrived yet.
    /// </summary>
    private bool? isOffSchedule;

    public RadarEventService(ControlGroup controlGroup)
    {
      this.controlGroup = controlGroup;
      scenarios = new List<Scenario>();
      scheduleState = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public bool? IsOffSchedule => isOffSchedule;

    /// <inheritdoc />
    public bool IsRadarAlarmHigh { get; private set; }

    /// <inheritdoc />
    public IList<Scenario> Scenarios => scenarios;

    /// <inheritdoc />
    public void UpdateConfiguration(ControlGroup group)
    {
      controlGroup = group;

      // A null group skips this branch, because null == false is false, and leaves IsOffSchedule
      // null at the next check.
      if (controlGroup?.UseSchedule == false)
      {
        Log.Info("Schedule is turned off for group {0}", controlGroup.Name);
        isOffSchedule = false;
        return;
      }

      if (string.IsNullOrEmpty(controlGroup?.Schedule?.Id))
      {
        Log.Info("Schedule id is null or empty");
        isOffSchedule = null;
        return;
      }

      // Example: if the schedule was last seen active and InverseSchedule is false, IsOffSchedule
      // becomes false and tracking stays on.
      if (!scheduleState.TryGetValue(controlGroup.Schedule.Id, out var isActiveSchedule))
      {
        isOffSchedule = null;
        return;
      } 
      
      // If InverseSchedule is false, turn on tracking during active schedules, and
      // if InverseSchedule is true, turn off tracking during active schedules.
      isOffSchedule = controlGroup.InverseSchedule ? isActiveSchedule : !isActiveSchedule;
      Log.Info("Updated schedule configuration to {0} for group {1}", controlGroup.Schedule.Id, controlGroup.Name);
    }

    /// <inheritdoc />
    public void HandleEvents(EventMessage eventMessage)
    {
      // IsActive runs in the projection before EventType, ObjectId, ProfileId and CurrentState are
      // read below. This order matters because the crossline and schedule handlers set those
      // values inside IsActive.
      var handler = RadarEventFactory
        .CreateAllEventHandlers(controlGroup)
        .Select(e => new {IsActive = e.IsActive(eventMessage), Event = e})
        .ToList();

      foreach (var item in handler)
      {
        switch (item.Event.EventType)
        {
          case EventType.SingleCrossline:
          case EventType.DoubleCrossline:
          {
            if (item.IsActive)
            {
              IsRadarAlarmHigh = true;
              // A scenario is added only when no existing one matches this profile and object
              // through CorrectScenarioAndFrame.
              if (!scenarios.Exists(c => c.CorrectScenarioAndFrame(item.Event.ProfileId, item.Event.ObjectId)))
              {
                Log.Info("Object {0} crossed lines", item.Event.ObjectId);
                scenarios.Add(new Scenario(item.Event.ProfileId, item.Event.ObjectId));
              }
            }
          }
            break;

          case EventType.Schedule:
          {
            // CurrentState is set only for a message with the schedule topic, a source value and
            // data.
            if (item.Event.CurrentState.set)
            {
              // State is stored for every schedule id, not only the group's own, so
              // UpdateConfiguration can use it later.
              AddOrUpdateSchedule(item.Event.CurrentState.value, item.IsActive);
              
              if (controlGroup?.UseSchedule == false)
              {
                isOffSchedule = false;
              }
              else if (string.Equals(controlGroup?.Schedule?.Id, item.Event.CurrentState.value, StringComparison.OrdinalIgnoreCase))
              {
                // If InverseSchedule is false, turn on tracking during active schedules, and
                // if InverseSchedule is true, turn off tracking during active schedules.
                isOffSchedule = controlGroup.InverseSchedule ? item.IsActive : !item.IsActive;
                Log.Info("Schedule \"{0}\" is {1} for group \"{2}\" (turn tracking {3})",
                  controlGroup.Schedule.ToString(), item.IsActive ? "ACTIVE" : "INACTIVE", controlGroup.Name, isOffSchedule.Value ? "OFF" : "ON");
              }
            }
          }
            break;

          case EventType.Alarm:
          {
            var previousAlarmState = IsRadarAlarmHigh;

            if (item.IsActive)
            {
              IsRadarAlarmHigh = true;

              // Only the change from low to high is logged; clearing the alarm is silent.
              if (IsRadarAlarmHigh != previousAlarmState)
              {
                Log.Info("Radar alarm is {0} for group \"{1}\"", IsRadarAlarmHigh ? "HIGH" : "LOW", controlGroup.Name);
              }
            }
            else
            {
              IsRadarAlarmHigh = false;
            }
          }
            break;

          // Unlisted types throw. A crossline handler that did not match still reports Unknown and
          // falls into the case below.
          default:
            throw new ArgumentOutOfRangeException(nameof(eventMessage));
          case EventType.Unknown:
            break;
        }
      }
    }

    private void AddOrUpdateSchedule(string scheduleId, bool currentState)
    {
      // Keys compare without case, so ids that differ only in case share one entry.
      if (!scheduleState.ContainsKey(scheduleId))
      {
        scheduleState.Add(scheduleId, currentState);
        return;
      }

      scheduleState[scheduleId] = currentState;
    }
  }
}
