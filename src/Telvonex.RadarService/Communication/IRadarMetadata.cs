/*
 * Contract for a radar metadata source that starts and stops as a service, raises device, property
 * and metadata events, and takes reloaded tracker unit configuration.
 */
using System;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;
using Telvonex.RadarService.Service;

namespace Telvonex.RadarService.Communication
{
    public interface IRadarMetadata : IGenericService, IDisposable
    {
        event EventHandler<DeviceStateGroupEventArgs> OnDeviceStateChanged;
        event EventHandler<PropertyStateEventArgs> OnPropertyStateChanged;
        event EventHandler<MetadataEventArgs> OnRadarMetadata;
    
        DeviceState DeviceState { get; }
        void Reload(TrackerUnit updatedTrackerUnit);
    }
}
