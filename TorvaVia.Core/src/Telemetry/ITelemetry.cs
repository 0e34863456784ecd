/*
 * Telemetry contract that registers startup, tracks measurement counts and saves state. It reports
 * the buffered item count and the time, count or exception of the last successful and failed
 * uploads.
 */
namespace TorvaVia.Core.Telemetry;

public interface ITelemetry {
    void RegisterStartup();
    int TelemetryItemsInBuffer { get; }
    DateTimeOffset? LastSucceededUploadAttempt { get; }
    int? LastSucceededUploadCount { get; }
    DateTimeOffset? LastFailedUploadAttempt { get; }
    Exception? LastFailedUploadException { get; }
    void TrackMeasurementCount(int measurementsCount);
    Task SaveState();
}
