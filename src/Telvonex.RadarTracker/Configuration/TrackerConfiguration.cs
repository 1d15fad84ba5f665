/*
 * Root of the configuration XML: a list of control groups, empty by default.
 */
using System.Collections.Generic;

namespace Telvonex.RadarTracker.Configuration
{
    public class TrackerConfiguration
    {
        public List<ControlGroup> ControlGroups { get; set; } = new List<ControlGroup>();
    }
}
