/*
 * Defines the asynchronous operations on one connected sensor. It reads and writes system info,
 * level calibration, the weather-protection filter, the ADC channel, the sensor certificate and
 * the enabled measure values, and it also covers clock sync, DFU entry, reset and a measurement
 * stream. Each signed write has two overloads: one takes a certificate holding its private key,
 * and the other takes a certificate plus a ready-made signature.
 */
using System.Security.Cryptography.X509Certificates;

namespace DrabeLix.SensorInterface;

public interface ISensorConnection : IDisposable
{
  string Port { get; }
  bool UnderlyingPortIsOpen { get; }

  Task<(SysInfo SysInfo, X509Certificate2 Signature)> GetSysInfo();

  Task SetSysInfo(SysInfoWritable info, X509Certificate2 signingCertWithKey);

  Task SetSysInfo(SysInfoWritable info, X509Certificate2 signingCert, byte[] signature);

  Task<SensorState> GetState();

  Task<(LevelCalibration, X509Certificate2)> GetLevelCalibration();

  Task SetLevelCalibration(LevelCalibration cali, X509Certificate2 signingCertWithKey);

  Task SetLevelCalibration(LevelCalibration cali, X509Certificate2 signingCert, byte[] signature);

  Task<bool> GetWeatherProtectionCompensationFilterState();

  Task SetWeatherProtectionCompensationFilterState(bool enabled);

  Task<WPFilterModes> GetWeatherProtectionCompensationFilterMode();

  Task SetWeatherProtectionCompensationFilterMode(WPFilterModes mode);

  Task<ADCChannel> GetCurrentADCChannel();

  Task SetCurrentADCChannel(ADCChannel channel);

  Task<X509Certificate2> GetSensorCertificate();

  Task SetSensorCertificate(X509Certificate2 certWithKey);

  Task SetSensorCertificate(X509Certificate2 cert, string keyBase64);

  Task SyncClock();

  Task<EnabledMeasureValues> GetEnabledMeasureValues();

  Task SetEnabledMeasureValues(EnabledMeasureValues measureValues);

  Task EnterDFUMode();

  Task ResetDevice();

  /// <summary>
  /// The cancellation token is the only way this signature offers to end the stream.
  /// </summary>
  IAsyncEnumerable<MeasureValue> GetMeasureData(CancellationToken cancellationToken);
}
