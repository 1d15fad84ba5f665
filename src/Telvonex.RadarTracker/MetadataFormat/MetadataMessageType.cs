/*
 * Kind of metadata document: analytics frame, event, or neither of these.
 */
namespace Telvonex.RadarTracker.MetadataFormat
{
    public enum MetadataMessageType
    {
        NotClassified,
        Analytics,
        Event
    }
}
