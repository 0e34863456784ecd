/*
 * Immutable record of one calibration: its date, gain, author and SensorCertThumbrint.
 */
namespace DrabeLix.Devices.Models
{
	public record DeviceCalibrationInfo(DateOnly CalibrationDate, decimal Gain, string CalibratedBy, string SensorCertThumbrint);
}
