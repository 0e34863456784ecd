/*
 * Gives one caller its own handle on a connection that other callers may share. Every device call
 * is forwarded unchanged to the wrapped SensorConnection through its ISensorConnection interface,
 * so all clients on a port drive the same device. Disposing a client does not close anything
 * itself; it only runs the callback given at construction. SensorDiscovery supplies that callback:
 * it drops the client from the port's list and disposes the connection once no clients remain.
 */
using System.Security.Cryptography.X509Certificates;

namespace DrabeLix.SensorInterface
{
    /// <summary>
    /// Wraps a ISensorConnection so we can control access of multiple clients to the connection. When disposed, the dispose callback is invoked with this client.
    /// </summary>
    public class SensorConnectionClient : ISensorConnection, IDisposable
    {
        /// <summary>
        /// Shared with every other client made for the same serial port; this class never disposes
        /// it.
        /// </summary>
        private readonly SensorConnection _connection;
        /// <summary>
        /// Bound by SensorDiscovery to the serial port this client was made for, so it knows which
        /// connection entry to update.
        /// </summary>
        private readonly System.Action<SensorConnectionClient> _disposeCallback;

        public string Port => ((ISensorConnection)_connection).Port;
        public bool UnderlyingPortIsOpen => ((ISensorConnection)_connection).UnderlyingPortIsOpen;

        /// <summary>
        /// Internal, so clients come only from inside this assembly;
        /// SensorDiscovery.AddConnectionClient creates them and adds each to the port's client
        /// list.
        /// </summary>
        internal SensorConnectionClient(SensorConnection connection, System.Action<SensorConnectionClient> disposeCallback)
        {
            _connection = connection;
            _disposeCallback = disposeCallback;
        }

        /// <summary>
        /// Each call runs the callback again. With SensorDiscovery's callback, a second call no
        /// longer finds this client in the list, so it either logs a missing-connection warning or
        /// leaves the entry unchanged.
        /// </summary>
        public void Dispose() => _disposeCallback.Invoke(this);

        /// <summary>
        /// Acts on the shared connection, so the device changes for every client on the port, not
        /// just this one.
        /// </summary>
        public Task EnterDFUMode() => ((ISensorConnection)_connection).EnterDFUMode();
        public Task<ADCChannel> GetCurrentADCChannel() => ((ISensorConnection)_connection).GetCurrentADCChannel();
        public Task<EnabledMeasureValues> GetEnabledMeasureValues() => ((ISensorConnection)_connection).GetEnabledMeasureValues();
        public Task<(LevelCalibration, X509Certificate2)> GetLevelCalibration() => ((ISensorConnection)_connection).GetLevelCalibration();
        /// <summary>
        /// The stream comes straight from the shared connection; cancelling the token is handled
        /// there, not in this wrapper.
        /// </summary>
        public IAsyncEnumerable<MeasureValue> GetMeasureData(CancellationToken cancellationToken) => ((ISensorConnection)_connection).GetMeasureData(cancellationToken);
        public Task<X509Certificate2> GetSensorCertificate() => ((ISensorConnection)_connection).GetSensorCertificate();
        public Task<SensorState> GetState() => ((ISensorConnection)_connection).GetState();
        public Task<(SysInfo, X509Certificate2)> GetSysInfo() => ((ISensorConnection)_connection).GetSysInfo();

        [Obsolete("Use GetWeatherProtectionCompensationFilterMode instead. This one supports only the old weather protection filter (OEM).")]
        public Task<bool> GetWeatherProtectionCompensationFilterState() => ((ISensorConnection)_connection).GetWeatherProtectionCompensationFilterState();
        public Task<WPFilterModes> GetWeatherProtectionCompensationFilterMode() => ((ISensorConnection)_connection).GetWeatherProtectionCompensationFilterMode();

        /// <summary>
        /// Resets the device for every client holding this port, since they all share one
        /// connection.
        /// </summary>
        public Task ResetDevice() => ((ISensorConnection)_connection).ResetDevice();

        public Task SetCurrentADCChannel(ADCChannel channel) => ((ISensorConnection)_connection).SetCurrentADCChannel(channel);
        public Task SetEnabledMeasureValues(EnabledMeasureValues measureValues) => ((ISensorConnection)_connection).SetEnabledMeasureValues(measureValues);
        /// <summary>
        /// Both SetLevelCalibration overloads, and both SetSysInfo overloads below, forward their
        /// certificate and signature arguments untouched; any signing happens in the wrapped
        /// connection.
        /// </summary>
        public Task SetLevelCalibration(LevelCalibration cali, X509Certificate2 signingCertWithKey) => ((ISensorConnection)_connection).SetLevelCalibration(cali, signingCertWithKey);
        public Task SetLevelCalibration(LevelCalibration cali, X509Certificate2 signingCert, byte[] signature) => ((ISensorConnection)_connection).SetLevelCalibration(cali, signingCert, signature);
        public Task SetSensorCertificate(X509Certificate2 cert) => ((ISensorConnection)_connection).SetSensorCertificate(cert);
        public Task SetSensorCertificate(X509Certificate2 cert, string keyBase64) => ((ISensorConnection)_connection).SetSensorCertificate(cert, keyBase64);
        public Task SetSysInfo(SysInfoWritable info, X509Certificate2 signingCertWithKey) => ((ISensorConnection)_connection).SetSysInfo(info, signingCertWithKey);
        public Task SetSysInfo(SysInfoWritable info, X509Certificate2 signingCert, byte[] signature) => ((ISensorConnection)_connection).SetSysInfo(info, signingCert, signature);

        [Obsolete("Use SetWeatherProtectionCompensationFilterMode instead. This one supports only the old weather protection filter (OEM).")]
        public Task SetWeatherProtectionCompensationFilterState(bool enabled) => ((ISensorConnection)_connection).SetWeatherProtectionCompensationFilterState(enabled);
        public Task SetWeatherProtectionCompensationFilterMode(WPFilterModes mode) => ((ISensorConnection)_connection).SetWeatherProtectionCompensationFilterMode(mode);

        public Task SyncClock() => ((ISensorConnection)_connection).SyncClock();
    }
}
