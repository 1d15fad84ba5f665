/*
 * Radar event kinds: single or double crossline, alarm, schedule, or unknown.
 */
namespace Telvonex.RadarService.Radar.RadarEvents
{
    enum EventType
    {
        SingleCrossline,
        DoubleCrossline,
        Alarm,
        Schedule,
        Unknown
    }
}
