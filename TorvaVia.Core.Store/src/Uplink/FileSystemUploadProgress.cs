/*
 * Serializable form of a measurement's upload progress. Fields are copied one by one to and from
 * the domain UploadProgress, so the JSON store keeps this shape rather than the domain type.
 */
using TorvaVia.Core.Uplink;

namespace TorvaVia.Core.Store.Uplink;

public class FileSystemUploadProgress
{
    public Guid MeasurementId { get; set; }
    public DateTimeOffset? LastIntervalUploaded { get; set; }
    public int? LastMeasurementEventIdUploaded { get; set; }
    public DateTimeOffset? LastLevelingStatsUploaded { get; set; }
    public bool MeasurementMetaSyncPending { get; set; }
    /// <summary>
    /// The initializer leaves the list empty rather than null when the JSON has no such property.
    /// </summary>
    public List<Guid> RecordingsSyncPending { get; set; } = new List<Guid>();
    public int? Refused { get; set; }

    internal static FileSystemUploadProgress FromDomain(UploadProgress domain)
    {
        // The list returned by domain.RecordingsSyncPending is stored as the same object, not
        // copied, so changes to it afterwards also show here.
        return new FileSystemUploadProgress()
        {
            MeasurementId = domain.MeasurementId,
            LastIntervalUploaded = domain.LastIntervalUploaded,
            LastMeasurementEventIdUploaded = domain.LastMeasurementEventIdUploaded,
            LastLevelingStatsUploaded = domain.LastLevelingStatsUploaded,
            MeasurementMetaSyncPending = domain.MeasurementMetaSyncPending,
            RecordingsSyncPending = domain.RecordingsSyncPending,
            Refused = domain.Refused
        };
    }

    public UploadProgress ToDomain()
    {
        return new UploadProgress()
        {
            MeasurementId = MeasurementId,
            LastIntervalUploaded = LastIntervalUploaded,
            LastMeasurementEventIdUploaded = LastMeasurementEventIdUploaded,
            LastLevelingStatsUploaded = LastLevelingStatsUploaded,
            MeasurementMetaSyncPending = MeasurementMetaSyncPending,
            RecordingsSyncPending = RecordingsSyncPending,
            Refused = Refused
        };
    }
}
