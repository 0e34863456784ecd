namespace MelriNex.SenseGateway.Models;
/// <summary>
/// Request model for synchronizing measurement data from a sensor.
/// </summary>
/// <param name="MeasurementMetaSyncResult">The result of the synchronization of measurement metadata.</param>
/// <param name="RecordingsSyncResult">The result of the synchronization of recording data.</param>
/// <param name="RestructureMeasurementData">Indicates whether the measurement data should be restructured.</param>
/// <param name="RecalculateOverview">Indicates whether the level overview should be recalculated.</param>
public record MeasurementSyncResult(
    SyncResult MeasurementMetaSyncResult, 
    SyncResult RecordingsSyncResult,
    bool RestructureMeasurementData,
    bool RecalculateOverview);
