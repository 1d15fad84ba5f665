/*
 * A startable radar service that raises device and property state events and reloads from an
 * updated tracker unit and priority.
 */
using System;
using Telvonex.RadarService.Service;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;
namespace Telvonex.RadarService.Radar
{
    interface IRadarService : IGenericService
    {
        event EventHandler<DeviceStateGroupEventArgs> OnRadarDeviceStateChanged;
    
        event EventHandler<PropertyStateEventArgs> OnRadarPropertyStateChanged;
    
        void Reload(TrackerUnit updatedTrackerUnit, int updatedPriority);
    }
}
