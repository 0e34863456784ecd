namespace MelriNex.SenseGateway.Models;
/// <summary>
/// Response model for synchronizing measurement data from a sensor.
/// </summary>
/// <param name="MeasurementMetaSyncResult">The result of the synchronization of measurement metadata.</param>
/// <param name="RecordingsSyncResult">The result of the synchronization of recording data.</param>
/// <param name="MeasurementDataRestructured">Indicates if the measurement data was restructured during synchronization.</param>
/// <param name="OverviewRecalculated">Indicates if the level overview was recalculated during synchronization.</param>
/// <param name="LatestCloudIntervalTo">The latest cloud interval 'to' timestamp after synchronization.</param>
/// <param name="LatestCloudLevelingStatsTo">The latest cloud leveling statistics 'to' timestamp after synchronization.</param>
/// <param name="LatestCloudMeasurementEventId">The latest cloud measurement event ID after synchronization.</param>
public record SyncMeasurementResponse(
    SyncResult MeasurementMetaSyncResult, 
    SyncResult RecordingsSyncResult,
    bool MeasurementDataRestructured,
    bool OverviewRecalculated,
    DateTimeOffset? LatestCloudIntervalTo,
    DateTimeOffset? LatestCloudLevelingStatsTo,
    int? LatestCloudMeasurementEventId);
