using System.Drawing;

namespace Telvonex.RadarTracker.Service
{
    /// <summary>
    ///     A target set by hand from a client, in map units.
    /// </summary>
    public class Target
    {
        public Target(int id, PointF location)
        {
            Id = id;
            Location = location;
        }

        public int Id { get; }

        public PointF Location { get; }
    }
}
