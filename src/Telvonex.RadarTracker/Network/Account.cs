namespace Telvonex.RadarTracker.Network
{
    public class Account
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
