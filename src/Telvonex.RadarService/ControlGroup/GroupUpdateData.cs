/*
 * Carries a group update's payload as an untyped object beside its update type, so receivers read
 * it back as the reference type they expect.
 */
namespace Telvonex.RadarService.ControlGroup
{
    public class GroupUpdateData
    {
        public GroupUpdateData(object data, GroupUpdateTypes groupUpdateTypes)
        {
            Data = data;
            GroupUpdateType = groupUpdateTypes;
        }
        public GroupUpdateTypes GroupUpdateType { get; }
        private object Data { get; }
        /// <summary>
        /// Gives null and false when the payload is null or not a T.
        /// </summary>
        public bool TryConvertData<T>(out T data) where T : class
        {
            data = Data as T;
            return data != null;
        }
    }
}
