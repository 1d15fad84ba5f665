/*
 * Checks that MetadataService parses ONVIF metadata stream documents into analytics frames, events
 * and PTZ status. It also checks that PtzStateService turns PTZ status into a pan, tilt and zoom
 * state, and zoom into a field of view. Parse wraps each body in a tt:MetadataStream root that
 * declares the tt and wsnt namespaces, and fails the test if parsing fails.
 */
using System;
using System.Linq;
using Telvonex.RadarTracker.MetadataFormat;
using Telvonex.RadarTracker.ObjectAnalysis;
using Telvonex.RadarTracker.Ptz;
using Xunit;

namespace RadarTrackingService.Tests
{
    public class MetadataAndPtzStateTests
    {
        private const string Head = "<tt:MetadataStream xmlns:tt=\"http://www.onvif.org/ver10/schema\" xmlns:wsnt=\"http://docs.oasis-open.org/wsn/b-2\">";
        private const string Tail = "</tt:MetadataStream>";

        private static MetadataEventFormat Parse(string body)
        {
            Assert.True(new MetadataService().TryGetMetadataEventFormat(Head + body + Tail, out var result));
            return result;
        }

        [Fact]
        public void ParsesRadarFrame()
        {
            // Object 7 has a class and a Scenario in its Behaviour; object 8 has the class Bird
            // and no Behaviour.
            var result = Parse("<tt:VideoAnalytics><tt:Frame UtcTime=\"2026-12-10T12:00:00.000Z\">"
                + "<tt:Object ObjectId=\"7\"><tt:Appearance><tt:Shape><tt:CenterOfGravity x=\"-3.2\" y=\"41.5\"/></tt:Shape>"
                + "<tt:Class><tt:Type Likelihood=\"0.8\">Human</tt:Type></tt:Class></tt:Appearance>"
                + "<tt:Behaviour><tt:Scenario Id=\"1\"/></tt:Behaviour></tt:Object>"
                + "<tt:Object ObjectId=\"8\"><tt:Appearance><tt:Shape><tt:CenterOfGravity x=\"1\" y=\"2\"/></tt:Shape>"
                + "<tt:Class><tt:Type>Bird</tt:Type></tt:Class></tt:Appearance></tt:Object></tt:Frame></tt:VideoAnalytics>");

            Assert.Equal(MetadataMessageType.Analytics, result.MessageType);
            var human = result.Frame.Objects[0];
            Assert.Equal(7, human.ObjectId);
            Assert.Equal(-3.2f, human.Location.X);
            Assert.Equal(41.5f, human.Location.Y);
            Assert.Equal(ClassificationType.Human, human.Type);
            // Scenario ids from the Behaviour element become the object's IncludeZoneIdList, and
            // Bird is read as NotClassified.
            Assert.Equal(new[] { 1 }, human.IncludeZoneIdList);
            Assert.Equal(ClassificationType.NotClassified, result.Frame.Objects[1].Type);
            Assert.Empty(result.Frame.Objects[1].IncludeZoneIdList);
        }

        [Fact]
        public void ParsesEvent()
        {
            var result = Parse("<tt:Event><wsnt:NotificationMessage><wsnt:Topic>tns1:UserAlarm/tnsaxis:Recurring/Interval</wsnt:Topic>"
                + "<wsnt:Message><tt:Message UtcTime=\"2026-12-10T12:00:00.000Z\"><tt:Source><tt:SimpleItem Name=\"id\" Value=\"3\"/></tt:Source>"
                + "<tt:Data><tt:SimpleItem Name=\"active\" Value=\"1\"/></tt:Data></tt:Message></wsnt:Message></wsnt:NotificationMessage></tt:Event>");

            Assert.Equal(MetadataMessageType.Event, result.MessageType);
            Assert.Equal("tns1:UserAlarm/tnsaxis:Recurring/Interval", result.EventMessage.Topic);
            // Source items keep their order, and Data items are looked up by their Name attribute.
            Assert.Equal("3", result.EventMessage.Source.First().Value);
            Assert.Equal("1", result.EventMessage.Data["active"]);
        }

        [Fact]
        public void PtzStatusBecomesStateInDegrees()
        {
            var result = Parse("<tt:PTZ><tt:PTZStatus><tt:Position><tt:PanTilt x=\"0.25\" y=\"-0.1\"/><tt:Zoom x=\"0.3\"/></tt:Position>"
                + "<tt:MoveStatus><tt:PanTilt>MOVING</tt:PanTilt><tt:Zoom>MOVING</tt:Zoom></tt:MoveStatus>"
                + "<tt:UtcTime>2026-12-10T12:00:02.000Z</tt:UtcTime></tt:PTZStatus></tt:PTZ>");
            // A PTZ status document gets the MessageType NotClassified, yet its PtzMessage is
            // still filled in.
            Assert.Equal(MetadataMessageType.NotClassified, result.MessageType);

            var service = new PtzStateService();
            var previous = new PtzState();
            var state = service.UpdatePtzState(previous, result.PtzMessage);

            // Pan 0.25 becomes 45° and tilt -0.1 becomes -9°, that is pan times 180 and tilt times
            // 90; zoom 0.3 is kept as it is.
            Assert.Equal(45, state.Pan, 6);
            Assert.Equal(-9, state.Tilt, 6);
            Assert.Equal(0.3, state.Zoom, 6);
            // The Zoom MoveStatus MOVING sets IsZoomMoving, and the status UtcTime becomes a UTC
            // RemoteTimestamp.
            Assert.True(state.IsZoomMoving);
            Assert.Equal(new DateTime(2026, 12, 10, 12, 0, 2, DateTimeKind.Utc), state.RemoteTimestamp);
            // A null PTZ message returns the same previous state instance.
            Assert.Same(previous, service.UpdatePtzState(previous, null));
        }

        /// <summary>
        /// The third case has no closing tag and an ObjectId that is not a number; a failed parse
        /// returns false with a null result.
        /// </summary>
        [Theory]
        [InlineData("not xml at all")]
        [InlineData("<tt:Other xmlns:tt=\"http://www.onvif.org/ver10/schema\"/>")]
        [InlineData(Head + "<tt:VideoAnalytics><tt:Frame UtcTime=\"2026-12-10T12:00:00Z\"><tt:Object ObjectId=\"x\"/></tt:Frame>")]
        public void RejectsWhatIsNotAMetadataDocument(string text)
        {
            Assert.False(new MetadataService().TryGetMetadataEventFormat(text, out var result));
            Assert.Null(result);
        }

        [Fact]
        public void FieldOfViewFollowsZoomUpToTheOpticalLimit()
        {
            var service = new PtzStateService();
            var info = new PtzInfo { MinFieldOfView = 3, MaxFieldOfView = 60, OnvifOpticalZoomLimit = 0.5 };

            // The field of view falls linearly from 60 at zoom 0 to 3 at the 0.5 limit. Zoom 0.25
            // gives 60 - 57 × 0.25/0.5 = 31.5, and zoom 0.9, past the limit, stays at 3.
            Assert.Equal(60, service.UpdateFieldOfView(new PtzState { Zoom = 0 }, info).FieldOfView, 6);
            Assert.Equal(31.5, service.UpdateFieldOfView(new PtzState { Zoom = 0.25 }, info).FieldOfView, 6);
            Assert.Equal(3, service.UpdateFieldOfView(new PtzState { Zoom = 0.9 }, info).FieldOfView, 6);
            // A state whose Zoom is not set gives NaN instead of throwing.
            Assert.True(double.IsNaN(service.UpdateFieldOfView(new PtzState(), info).FieldOfView));

            // Without OnvifOpticalZoomLimit, the results at zoom 0 and 0.25 match those for a
            // limit of 0.5.
            var unsetLimit = new PtzInfo { MinFieldOfView = 3, MaxFieldOfView = 60 };
            Assert.Equal(60, service.UpdateFieldOfView(new PtzState { Zoom = 0 }, unsetLimit).FieldOfView, 6);
            Assert.Equal(31.5, service.UpdateFieldOfView(new PtzState { Zoom = 0.25 }, unsetLimit).FieldOfView, 6);
        }

        [Fact]
        public void FieldOfViewFailsWithoutFieldAnglesOrOutsideTheZoomRange()
        {
            var service = new PtzStateService();
            var info = new PtzInfo { MinFieldOfView = 3, MaxFieldOfView = 60, OnvifOpticalZoomLimit = 0.5 };

            // Missing field angles, a null PtzInfo, and a zoom below 0 or above 1 each throw
            // FieldOfViewException.
            Assert.Throws<FieldOfViewException>(() => service.UpdateFieldOfView(new PtzState { Zoom = 0.2 }, new PtzInfo()));
            Assert.Throws<FieldOfViewException>(() => service.UpdateFieldOfView(new PtzState { Zoom = 0.2 }, null));
            Assert.Throws<FieldOfViewException>(() => service.UpdateFieldOfView(new PtzState { Zoom = 1.2 }, info));
            Assert.Throws<FieldOfViewException>(() => service.UpdateFieldOfView(new PtzState { Zoom = -0.1 }, info));
        }
    }
}
