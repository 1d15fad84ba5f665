/*
 * Device account roles Viewer, Operator and Administrator, with values 0 to 2.
 */
namespace Telvonex.RadarTracker.Network
{
    public enum AccountType
    {
        Viewer,
        Operator,
        Administrator
    }
}
