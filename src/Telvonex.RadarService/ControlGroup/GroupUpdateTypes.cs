/*
 * Names the kinds of update a control group can receive.
 */
namespace Telvonex.RadarService.ControlGroup
{
    public enum GroupUpdateTypes
    {
        UpdateConfiguration,
        UpdatePropertyState,
        DeviceState,
        RefreshState,
        SetManualTarget
    }
}
