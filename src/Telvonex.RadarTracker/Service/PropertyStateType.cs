/*
 * Kinds of property change carried by PropertyStateEventArgs.
 */
namespace Telvonex.RadarTracker.Service
{
    public enum PropertyStateType
    {
        New,
        Update,
        Delete,
        ReadOnly
    }
}
