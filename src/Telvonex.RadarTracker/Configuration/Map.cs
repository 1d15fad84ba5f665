namespace Telvonex.RadarTracker.Configuration
{
    public class Map
    {
        /// <summary>
        ///     Map units per metre.
        /// </summary>
        public double Scale { get; set; } = 1;
    }
}
