using System.Collections.Generic;
using System.Drawing;

namespace Telvonex.RadarTracker.Radar.Analytics
{
    /// <summary>
    ///     A radar filter area: a polygon in radar metres.
    /// </summary>
    public class FilterArea
    {
        public int Id { get; set; }

        public List<PointF> Points { get; set; } = new List<PointF>();
    }
}
