/*
 * Schedule identified by a string Id, which ToString returns, or null when unset.
 */
namespace Telvonex.RadarTracker.Configuration
{
    public class Schedule
    {
        public string Id { get; set; }

        public override string ToString()
        {
            return Id;
        }
    }
}
