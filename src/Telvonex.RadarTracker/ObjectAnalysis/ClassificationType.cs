/*
 * Object classes; MetadataService sets Human or Vehicle from matching type text and NotClassified
 * otherwise.
 */
namespace Telvonex.RadarTracker.ObjectAnalysis
{
    public enum ClassificationType
    {
        NotClassified,
        Human,
        Vehicle,
        external
    }
}
