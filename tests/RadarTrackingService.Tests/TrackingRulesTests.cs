/*
 * Tests the tracking rules directly, without devices or HTTP. RadarEventService is fed schedule
 * and alarm events and its state is checked. AnalyticsObject filters are checked for class, zone
 * and crossline. GroupService is checked for when a frame is passed on, and GroupPtzService for
 * keeping vanished objects as ghosts until a timeout. Events come from a helper that stores the
 * source under the key id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Telvonex.RadarService.Communication;
using Telvonex.RadarService.ControlGroup;
using Telvonex.RadarService.ControlGroup.Extensions;
using Telvonex.RadarService.Radar;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat;
using Telvonex.RadarTracker.MetadataFormat.Analytics;
using Telvonex.RadarTracker.MetadataFormat.Events;
using Telvonex.RadarTracker.ObjectAnalysis;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;
using Xunit;

namespace RadarTrackingService.Tests
{
    public class TrackingRulesTests
    {
        private const string ScheduleTopic = "tns1:UserAlarm/tnsaxis:Recurring/Interval";
        private const string AlarmTopic = "tnsaxis:RadarSource/MotionAlarm";

        /// <summary>
        /// Source holds only an id entry; ToDictionary throws if a data name repeats.
        /// </summary>
        private static EventMessage Event(string topic, string source, params (string Name, string Value)[] data)
        {
            return new EventMessage
            {
                Topic = topic,
                Source = new Dictionary<string, string> { { "id", source } },
                Data = data.ToDictionary(d => d.Name, d => d.Value)
            };
        }

        [Fact]
        public void ScheduleAndInverseScheduleTurnTrackingOnAndOff()
        {
            var group = new ControlGroup { Name = "g", UseSchedule = true, Schedule = new Schedule { Id = "1" } };
            var events = new RadarEventService(group);
            // IsOffSchedule stays null until an event for the group's schedule arrives.
            Assert.Null(events.IsOffSchedule);

            events.HandleEvents(Event(ScheduleTopic, "1", ("active", "1")));
            Assert.False(events.IsOffSchedule);
            // Source 2 does not match Schedule Id 1, so the state set by source 1 remains.
            events.HandleEvents(Event(ScheduleTopic, "2", ("active", "0")));
            Assert.False(events.IsOffSchedule);
            events.HandleEvents(Event(ScheduleTopic, "1", ("active", "0")));
            Assert.True(events.IsOffSchedule);

            // With InverseSchedule, the same inactive state counts as on schedule, and
            // UpdateConfiguration reapplies it without a new event. With UseSchedule off, the
            // result is false.
            group.InverseSchedule = true;
            events.UpdateConfiguration(group);
            Assert.False(events.IsOffSchedule);

            events.UpdateConfiguration(new ControlGroup { Name = "g", UseSchedule = false });
            Assert.False(events.IsOffSchedule);
        }

        [Fact]
        public void AlarmAndCrosslineEventsAreRecorded()
        {
            var events = new RadarEventService(new ControlGroup { Name = "g", OnlyTrackOnAlarm = true });

            events.HandleEvents(Event(AlarmTopic, "0", ("active", "1")));
            Assert.True(events.IsRadarAlarmHigh);
            events.HandleEvents(Event(AlarmTopic, "0", ("active", "0")));
            Assert.False(events.IsRadarAlarmHigh);

            // A LinesCrossed event records a scenario from profile_id 2 and track_id 7, which
            // CorrectScenarioAndFrame then matches.
            events.HandleEvents(Event(AlarmTopic + "/LinesCrossed", "0", ("track_id", "7"), ("profile_id", "2")));
            Assert.True(events.Scenarios.Single().CorrectScenarioAndFrame(2, 7));
        }

        [Fact]
        public void ClassFiltersScenarioZonesAndCrosslinesSelectObjects()
        {
            var human = new AnalyticsObject(1, PointF.Empty, ClassificationType.Human) { IncludeZoneIdList = new List<int> { 2 } };
            var vehicle = new AnalyticsObject(2, PointF.Empty, ClassificationType.Vehicle) { IncludeZoneIdList = new List<int> { 1 } };
            var other = new AnalyticsObject(3, PointF.Empty, ClassificationType.NotClassified)
            {
                IncludeCrosslineList = new List<Scenario> { new Scenario(2, 3) }
            };
            var settings = new TrackingSettings
            {
                UseObjectClassFilters = true,
                ObjectClassFilterSet = new List<ObjectClassFilter> { ObjectClassFilter.Human, ObjectClassFilter.Rest },
                UseScenario = true,
                OnlyOneScenario = true,
                Scenario = new Scenario { Id = 2 }
            };

            // Human passes the Human filter, the vehicle matches neither filter, and the
            // unclassified object passes through Rest. With null settings the vehicle passes.
            Assert.True(human.IsIncludedClassType(settings));
            Assert.False(vehicle.IsIncludedClassType(settings));
            Assert.True(other.IsIncludedClassType(settings));
            Assert.True(vehicle.IsIncludedClassType(null));

            // With OnlyOneScenario, the human in zone 2 and the object with crossline Scenario(2,
            // 3) match scenario 2, but the vehicle in zone 1 does not. Without OnlyOneScenario the
            // vehicle is included too.
            Assert.True(human.IsIncludedScenarios(settings));
            Assert.False(vehicle.IsIncludedScenarios(settings));
            Assert.True(other.IsIncludedScenarios(settings));
            settings.OnlyOneScenario = false;
            Assert.True(vehicle.IsIncludedScenarios(settings));
        }

        [Fact]
        public void GroupTracksOnlyWithAConfiguredRadarAndOutOfMaintenance()
        {
            var radar = new TrackerUnit { IsConfigured = false };
            var group = new ControlGroup { Id = Guid.NewGuid(), Name = "g", RadarList = { radar } };
            var sent = 0;
            // sent counts tracking callbacks; the state callback is ignored.
            var service = new GroupService(group, state => { }, tracking => sent++);
            service.Start(CancellationToken.None);
            var frame = new MetadataEventArgs(new MetadataEventFormat { MessageType = MetadataMessageType.Analytics, Frame = new FrameData() }, group.Id);

            // The same frame is tracked three times. It gives nothing while the radar is
            // unconfigured, one callback once the radar is configured, and nothing more in
            // maintenance mode.
            service.Track(frame);
            Assert.Equal(0, sent);
            radar.IsConfigured = true;
            service.Track(frame);
            Assert.Equal(1, sent);
            service.SetInMaintenanceModeOrNot(true);
            service.Track(frame);
            Assert.Equal(1, sent);
            service.Stop();
        }

        [Fact]
        public void MissingObjectsStayAsGhostsForTheirTimeout()
        {
            // The short 100 ms timeout keeps the test fast; these static parameters are reset at
            // the end.
            UserSettings.Parameters = new Parameters { GhostObjectTimeoutMs = 100 };
            TrackingDataEventArgs sent = null;
            var group = new ControlGroup { Id = Guid.NewGuid(), Name = "g" };
            var service = new GroupPtzService(group, new ObjectAnalyticsService(), args => sent = args);
            AnalyticsObject Human(int id) => new AnalyticsObject(id, new PointF(id, id), ClassificationType.Human);

            service.UpdateTrackingStateWithAnalyticsData(new[] { Human(1), Human(2) }, false, false);
            // Object 2 is missing from this frame, so it is kept and marked as a ghost.
            service.UpdateTrackingStateWithAnalyticsData(new[] { Human(1) }, false, false);
            Assert.True(sent.AnalyticsObjectList.Single(o => o.ObjectId == 2).IsGhost);

            service.UpdateTrackingStateWithAnalyticsData(new[] { Human(1) }, false, false);
            Assert.Contains(sent.AnalyticsObjectList, o => o.ObjectId == 2);
            // Waiting 300 ms, three times the timeout, lets the next update drop object 2.
            Thread.Sleep(300);
            service.UpdateTrackingStateWithAnalyticsData(new[] { Human(1) }, false, false);
            Assert.DoesNotContain(sent.AnalyticsObjectList, o => o.ObjectId == 2);
            UserSettings.Parameters = new Parameters();
        }
    }
}
