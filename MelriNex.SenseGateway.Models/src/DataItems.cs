namespace MelriNex.SenseGateway.Models;

/// <summary>
/// A single uploaded interval for a measurement.
/// </summary>
/// <param name="IntervalTo">
/// UTC datum for the upper time boundary of the interval.
/// </param>
/// <param name="SecondsIntegrated">The number of seconds covered by this interval.</param>
/// <param name="State">Ranging state during the interval.</param>
/// <param name="LeqA">LeqA [dBA] over the interval</param>
/// <param name="LeqC">LeqC [dBC] over the interval</param>
/// <param name="LeqZ">LeqZ [dB] over the interval</param>
/// <param name="MaxFA">Max FAST A [dBA] peak over the interval</param>
/// <param name="MaxFC">Max FAST C [dBC] peak over the interval</param>
/// <param name="MaxFZ">Max FAST Z [dB] peak over the interval</param>
/// <param name="LeqSpectrum">Leq 3rd octaves over the interval. Can be empty if not enabled.</param>
/// <param name="MaxFSpectrum">Max FAST 3rd octaves over the interval. Can be empty if not enabled.</param>
/// <param name="SignatureBlockNumber">
/// Block number of the intervals chained together in one signature.
/// </param>
/// <param name="IntervalsInSignature">The number of intervals that were included in the signature.</param>
/// <param name="SignatureBase64">
/// Base64 encoded cryptographic signature for the block of intervals.
/// </param>
public record UploadedInterval(
    DateTimeOffset IntervalTo,
    int SecondsIntegrated,
    StateFlags State,
    decimal LeqA,
    decimal LeqC,
    decimal LeqZ,
    decimal MaxFA,
    decimal MaxFC,
    decimal MaxFZ,
    decimal[] LeqSpectrum,
    decimal[] MaxFSpectrum,
    int SignatureBlockNumber,
    int IntervalsInSignature,
    string SignatureBase64);

/// <summary>
/// A logged event.
/// </summary>
/// <param name="Timestamp">
/// UTC timestamp for the event.
/// </param>
/// <param name="MeasurementEventId">
/// An id for the event, valid for the measurement.
/// </param>
/// <param name="EventType">Type of the event.</param>
/// <param name="EventData">
/// Event data. These can be of various types.
/// </param>
public record UploadedEvent(
    DateTimeOffset Timestamp,
    int MeasurementEventId,
    int EventType,
    object EventData);

/// <summary>
/// The current state of a sense sensor, as uploaded.
/// </summary>
/// <param name="ActiveSensorSerialNumber">Serial number of the active sensor, if any.</param>
/// <param name="RecordingState">Sense controller recording state.</param>
/// <param name="CurrentMeasurementId">Measurement id of the current measurement, if any.</param>
/// <param name="CurrentMeasurementName">Measurement name of the current measurement, if any.</param>
/// <param name="CurrentMeasurementUplinkEnabled"><see langword="true"/> if the current measurement has uplink enabled.</param>
/// <param name="RemoteControlEnabled"><see langword="true"/> when remote control is enabled.</param>
/// <param name="RemoteControlProtocol">The remote control protocol, if known.</param>
public record StreamedLiveState(
    string ActiveSensorSerialNumber,
    RecordingState RecordingState,
    Guid? CurrentMeasurementId,
    string CurrentMeasurementName,
    bool? CurrentMeasurementUplinkEnabled,
    bool? RemoteControlEnabled = null,
    int? RemoteControlProtocol = null);
