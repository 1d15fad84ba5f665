/*
 * Parsed event: trimmed topic, UTC time, and source and data name-value pairs, where a repeated
 * name keeps its last value.
 */
using System;
using System.Collections.Generic;

namespace Telvonex.RadarTracker.MetadataFormat.Events
{
    public class EventMessage
    {
        public string Topic { get; set; }

        public DateTime UtcTime { get; set; }

        public IDictionary<string, string> Source { get; set; } = new Dictionary<string, string>();

        public IDictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
    }
}
