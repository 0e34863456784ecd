/*
 * Tracks upload progress for one measurement. Every property except RecordingsSyncPending, which
 * starts empty, and Refused is required and must be set in the object initializer.
 */
namespace TorvaVia.Core.Uplink;

public class UploadProgress
{
    public required Guid MeasurementId { get; set; }
    public required DateTimeOffset? LastIntervalUploaded { get; set; }
    public required int? LastMeasurementEventIdUploaded { get; set; }
    public List<Guid> RecordingsSyncPending { get; set; } = [];
    public required DateTimeOffset? LastLevelingStatsUploaded { get; set; }
    public required bool MeasurementMetaSyncPending { get; set; }
    public int? Refused { get; set; }
}
