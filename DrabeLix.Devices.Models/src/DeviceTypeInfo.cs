/*
 * Top of the hierarchy: a device type owns revisions, and each revision owns batches.
 */
namespace DrabeLix.Devices.Models
{
	public record DeviceTypeInfo(string Id, string Name, string Family, IEnumerable<DeviceHardwareRevisionInfo> Revisions);
}
