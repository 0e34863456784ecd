/*
 * Record pairing a hardware batch number with the time it was produced.
 */
namespace DrabeLix.Devices.Models
{
	public record DeviceHardwareBatchInfo(int BatchNumber, DateTime ProducedOn);
}
