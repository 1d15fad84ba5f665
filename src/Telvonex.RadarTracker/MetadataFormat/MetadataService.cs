/*
 * Parses one metadata XML string into a frame, an event notification and a PTZ status, each taken
 * from the first matching element anywhere below a tt:MetadataStream root.
 * TryGetMetadataEventFormat classifies the document and hands each element it finds to its reader.
 * The readers parse numbers and times with the invariant culture and return times in UTC. A
 * missing required element or attribute, or an unparsable value, raises one of the caught
 * exceptions, so the caller gets false and null instead of a partial object.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Telvonex.RadarTracker.MetadataFormat.Analytics;
using Telvonex.RadarTracker.MetadataFormat.Events;
using Telvonex.RadarTracker.ObjectAnalysis;

namespace Telvonex.RadarTracker.MetadataFormat
{
    /// <summary>
    ///     Reads one ONVIF metadata document (a radar frame, an event or a PTZ status sample).
    /// </summary>
    public class MetadataService : IMetadataService
    {
        /// <summary>
        /// ONVIF schema (tt) and WS-Notification (wsnt) namespaces; element names must match them
        /// exactly.
        /// </summary>
        private static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";
        private static readonly XNamespace Wsnt = "http://docs.oasis-open.org/wsn/b-2";

        public bool TryGetMetadataEventFormat(string xml, out MetadataEventFormat metadataEventFormat)
        {
            metadataEventFormat = null;
            try
            {
                var root = XDocument.Parse(xml).Root;
                // Any other root, including an unqualified MetadataStream, is rejected without an
                // exception.
                if (root.Name != Tt + "MetadataStream")
                {
                    return false;
                }

                // Only the first of each part is read; further frames, notifications or PTZ
                // statuses in the same document are ignored.
                var frame = root.Descendants(Tt + "Frame").FirstOrDefault();
                var notification = root.Descendants(Wsnt + "NotificationMessage").FirstOrDefault();
                var ptzStatus = root.Descendants(Tt + "PTZStatus").FirstOrDefault();
                // A frame takes precedence over a notification for MessageType. A document with
                // only a PTZStatus is NotClassified yet still returns true with PtzMessage set.
                metadataEventFormat = new MetadataEventFormat
                {
                    MessageType = frame != null
                        ? MetadataMessageType.Analytics
                        : notification != null ? MetadataMessageType.Event : MetadataMessageType.NotClassified,
                    Frame = frame == null ? null : ReadFrame(frame),
                    EventMessage = notification == null ? null : ReadEvent(notification),
                    PtzMessage = ptzStatus == null ? null : ReadPtzStatus(ptzStatus)
                };
                return true;
            }
            catch (Exception e) when (e is XmlException || e is FormatException || e is ArgumentException || e is OverflowException
                                       || e is InvalidOperationException)
            {
                // Parse errors, missing elements (First throws InvalidOperationException), missing
                // attributes (a null passed to a parser throws ArgumentNullException) and null
                // input all end here.
                return false;
            }
        }

        private static FrameData ReadFrame(XElement frame)
        {
            // The UtcTime attribute is required, and only direct tt:Object children of the frame
            // become objects.
            return new FrameData
            {
                UtcTime = ParseTime((string)frame.Attribute("UtcTime")),
                Objects = frame.Elements(Tt + "Object").Select(ReadObject).ToList()
            };
        }

        private static AnalyticsObject ReadObject(XElement element)
        {
            // The first CenterOfGravity below the object gives its location, so x="1.5" y="-3"
            // becomes (1.5, -3), narrowed to float.
            var centerOfGravity = element.Descendants(Tt + "CenterOfGravity").First();
            var location = new PointF((float)ParseDouble(centerOfGravity.Attribute("x")), (float)ParseDouble(centerOfGravity.Attribute("y")));
            // The type text is trimmed and compared case-sensitively: "Human " becomes Human,
            // while "human" or a missing Type becomes NotClassified.
            var type = ((string)element.Descendants(Tt + "Class").Elements(Tt + "Type").FirstOrDefault())?.Trim();
            var classification = type == "Human"
                ? ClassificationType.Human
                : type == "Vehicle" ? ClassificationType.Vehicle : ClassificationType.NotClassified;

            // ObjectId is required; a missing or non-integer value fails the whole document.
            return new AnalyticsObject(int.Parse((string)element.Attribute("ObjectId"), CultureInfo.InvariantCulture), location, classification)
            {
                // Each Behaviour/Scenario Id becomes a zone id, and an object without Behaviour
                // gets an empty list.
                IncludeZoneIdList = element.Elements(Tt + "Behaviour").Elements(Tt + "Scenario")
                    .Select(scenario => int.Parse((string)scenario.Attribute("Id"), CultureInfo.InvariantCulture))
                    .ToList()
            };
        }

        private static EventMessage ReadEvent(XElement notification)
        {
            var message = notification.Descendants(Tt + "Message").First();
            var eventMessage = new EventMessage
            {
                Topic = notification.Elements(Wsnt + "Topic").First().Value.Trim(),
                UtcTime = ParseTime((string)message.Attribute("UtcTime"))
            };
            foreach (var item in message.Elements(Tt + "Source").Elements(Tt + "SimpleItem"))
            {
                // A repeated Name overwrites the earlier value. A missing Name is a null key,
                // which throws and fails the parse; a missing Value is stored as null.
                eventMessage.Source[(string)item.Attribute("Name")] = (string)item.Attribute("Value");
            }

            foreach (var item in message.Elements(Tt + "Data").Elements(Tt + "SimpleItem"))
            {
                eventMessage.Data[(string)item.Attribute("Name")] = (string)item.Attribute("Value");
            }

            return eventMessage;
        }

        private static PtzMessage ReadPtzStatus(XElement status)
        {
            // Position, PanTilt and the Zoom x attribute are required, and their values are copied
            // without conversion.
            var position = status.Elements(Tt + "Position").First();
            var panTilt = position.Elements(Tt + "PanTilt").First();
            // Zoom counts as moving only when MoveStatus/Zoom reads exactly MOVING after trimming;
            // a missing MoveStatus means not moving. The UtcTime child element is required.
            return new PtzMessage
            {
                Pan = ParseDouble(panTilt.Attribute("x")),
                Tilt = ParseDouble(panTilt.Attribute("y")),
                Zoom = ParseDouble(position.Elements(Tt + "Zoom").First().Attribute("x")),
                IsZoomMoving = ((string)status.Element(Tt + "MoveStatus")?.Element(Tt + "Zoom"))?.Trim() == "MOVING",
                UtcTime = ParseTime((string)status.Element(Tt + "UtcTime"))
            };
        }

        private static double ParseDouble(XAttribute attribute)
        {
            // NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
            // whitespace, but not thousands separators. The invariant culture fixes "." as the
            // decimal point.
            return double.Parse((string)attribute, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static DateTime ParseTime(string text)
        {
            // Times without an offset are taken as UTC, and times with an offset are converted, so
            // +02:00 moves two hours back.
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
