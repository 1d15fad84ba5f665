namespace Telvonex.RadarTracker.Service.Communication.SignalR
{
    public class SignalRServer
    {
        public void Start() { throw new System.NotImplementedException(); }

        public void Stop() { throw new System.NotImplementedException(); }
    }
}
