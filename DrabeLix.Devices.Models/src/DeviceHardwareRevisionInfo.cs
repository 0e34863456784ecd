/*
 * A hardware revision that owns its batches, and is itself nested in DeviceTypeInfo.
 */
namespace DrabeLix.Devices.Models
{
	public record DeviceHardwareRevisionInfo(string Id, string SerialNumberPrefix, DateTime ReleasedOn, IEnumerable<DeviceHardwareBatchInfo> Batches);
}
