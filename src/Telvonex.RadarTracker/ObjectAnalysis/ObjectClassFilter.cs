/*
 * Three object-class filter values: Human, Vehicle and Rest.
 */
namespace Telvonex.RadarTracker.ObjectAnalysis
{
    public enum ObjectClassFilter
    {
        Human,
        Vehicle,
        Rest
    }
}
