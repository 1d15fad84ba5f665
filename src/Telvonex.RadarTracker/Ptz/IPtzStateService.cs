/*
 * Returns a PtzState updated from a status message, or its field of view updated from PtzInfo.
 */
using Telvonex.RadarTracker.MetadataFormat;

namespace Telvonex.RadarTracker.Ptz
{
    public interface IPtzStateService
    {
        PtzState UpdatePtzState(PtzState currentState, PtzMessage ptzMessage);

        PtzState UpdateFieldOfView(PtzState state, PtzInfo ptzInfo);
    }
}
