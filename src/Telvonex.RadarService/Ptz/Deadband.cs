/*
 * Stores an immutable pair of degree thresholds for entering and leaving a deadband, which counts
 * as enabled only when both are positive.
 */
#define CODE_ANALYSIS

namespace Telvonex.RadarService.Ptz
{
    /// <summary>
    /// SuppressMessage is conditional on CODE_ANALYSIS, so the define above keeps this attribute in
    /// the build.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1815:Override equals and operator equals on value types", Justification = "This struct is a configuration-only value type and does not require equality comparison.")]
    public readonly struct Deadband
    {
        public Deadband(double enterDeg, double exitDeg)
        {
            EnterDeg = enterDeg;
            ExitDeg = exitDeg;
        }

        public double EnterDeg { get; }
        public double ExitDeg { get; }
        /// <summary>
        /// A zero or negative value in either threshold disables it; for example, (2.0, 0.0) is
        /// off.
        /// </summary>
        public bool IsEnabled => EnterDeg > 0.0 && ExitDeg > 0.0;

        public static readonly Deadband None = new Deadband(0.0, 0.0);
    }
}
