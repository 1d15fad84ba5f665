/*
 * A startable group service that takes reload data, tracks from radar metadata events, and can be
 * switched into or out of maintenance mode.
 */
using Telvonex.RadarService.Communication;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarService.Service;

namespace Telvonex.RadarService.ControlGroup
{
    public interface IGroupService : IGenericService
    {
        void Reload(GroupUpdateData groupUpdateData);
    
        void Track(MetadataEventArgs metadataEventArgs);

        void SetInMaintenanceModeOrNot(bool setInMaintenance);
    }
}
