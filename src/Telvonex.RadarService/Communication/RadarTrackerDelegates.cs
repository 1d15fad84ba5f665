/*
 * Delegate signatures for error reports, property state changes and metadata events used by the
 * radar readers and the service.
 */
using Telvonex.RadarTracker.Service;

namespace Telvonex.RadarService.Communication
{
    public delegate void ErrorDelegate(string error);

    public delegate void PropertyStateChangedEventHandler(object sender, PropertyStateEventArgs e);

    public delegate void MetadataEventHandler(object sender, MetadataEventArgs e);

    public delegate void MetadataSampleDelegate(object sender, MetadataSampleEventArgs e);
}
