/*
 * One frequency calibration step; only the hold time in milliseconds is nullable.
 */
namespace DrabeLix.Devices.Models;

public record FrequencyCalibrationStep(int Frequency, int DominantBand, decimal SetupCorrection, decimal Deviation, int? HoldTimeMillis, string SetupConfigId);
