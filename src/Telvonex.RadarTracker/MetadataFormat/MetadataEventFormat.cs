/*
 * Result of one metadata parse: the message kind plus the frame, event and PTZ parts the document
 * contained. Absent parts stay null.
 */
using Telvonex.RadarTracker.MetadataFormat.Analytics;
using Telvonex.RadarTracker.MetadataFormat.Events;

namespace Telvonex.RadarTracker.MetadataFormat
{
    public class MetadataEventFormat
    {
        public MetadataMessageType MessageType { get; set; }

        public FrameData Frame { get; set; }

        public EventMessage EventMessage { get; set; }

        public PtzMessage PtzMessage { get; set; }
    }
}
