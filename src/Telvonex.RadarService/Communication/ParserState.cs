/*
 * Lists the connection states a media parser reports, and declares an object-to-object delegate.
 */
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;

namespace Telvonex.RadarService.Communication
{
    public delegate object MtaThreadAction(object param);

    public enum ParserState
    {
        Idle,
        Initialized,
        Connected,
        Running,
        Aborting,
        Error
    }
}
