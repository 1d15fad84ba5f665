using Telvonex.RadarTracker.MetadataFormat;

namespace Telvonex.RadarTracker.Ptz
{
    public class PtzStateService : IPtzStateService
    {
        public PtzState UpdatePtzState(PtzState currentState, PtzMessage ptzMessage) { throw new System.NotImplementedException(); }

        public PtzState UpdateFieldOfView(PtzState state, PtzInfo ptzInfo) { throw new System.NotImplementedException(); }
    }
}
