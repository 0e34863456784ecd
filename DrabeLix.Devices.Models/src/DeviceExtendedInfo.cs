namespace DrabeLix.Devices.Models
{
	/// <summary>
	/// Represents the parsed equivalent of a device info JSON file (without exta api info).
	/// </summary>
	/// <param name="LatestCalibratedOn">Latest calibration date from calibrations</param>
	/// <param name="LatestCalibrationExpiry">Latest calibration Expiry from calibrations</param>
	/// <param name="LatestCalibrationBy">Latest calibration author from calibrations</param>
	/// <param name="LatestCalibrationGainDb">Latest calibration gain from calibrations</param>
	/// <param name="LatestFrequencyCalibrationOn">Latest Frequency Calibration Date</param>
	/// <param name="LatestFrequencyCalibrationBy">Latest Frequency Calibration Author</param>
	/// <param name="LatestFrequencyCalibrationSetup">JSON string that represents the setup that was used in the latest frequency calibration</param>
	/// <param name="LatestFrequencyCalibrationResult">Latest frequency calibration polynomial</param>
	public record DeviceExtendedInfo(
		string SerialNumber,
		string McuId,
		DateTime? QcDate,
		DateTimeOffset? LatestCalibratedOn,
		DateTimeOffset? LatestCalibrationExpiry,
		string? LatestCalibrationBy,
		decimal? LatestCalibrationGainDb,
		DateTimeOffset? LatestFrequencyCalibrationOn,
		string? LatestFrequencyCalibrationBy,
		string? LatestFrequencyCalibrationSetup,
		List<FrequencyCalibrationStep> LatestFrequencyCalibrationResult
	);

}
