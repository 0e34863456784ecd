/*
 * Keeps the uplink connection state and a per-measurement table of upload progress, and raises a
 * single StatusChanged event when either changes. Each update method finds or creates the entry
 * for a measurement id, applies the values it was given, and fires the event with the current
 * connection state only if an entry was created or a value changed. The event carries no detail
 * about what changed, so subscribers read ConnectionState or GetStatusEntry themselves.
 */
namespace TorvaVia.Core.Uplink;

internal class UplinkStatus : IUplinkStatus
{
    private ConnectionState _connectionState;

    public ConnectionState ConnectionState
    {
        get => _connectionState;
        // Assigning the current value stores it but raises nothing; a different value raises
        // StatusChanged carrying the new state.
        set
        {
            var changed = _connectionState != value;
            _connectionState = value;
            if (changed)
            {
                StatusChanged?.Invoke(this, new UplinkStateEventArgs(value));
            }
        }
    }

    /// <summary>
    /// Entries are never removed by this class. The find-or-create steps below add at most one
    /// entry per id, which keeps SingleOrDefault from meeting duplicates.
    /// </summary>
    private readonly List<WorkerStatusEntry> _statusEntries = new();

    /// <summary>
    /// A null argument leaves that field unchanged. Unlike the other updaters, any supplied value
    /// counts as a change even if it equals the stored one, so passing measurementMetaSyncPending
    /// false twice raises the event twice.
    /// </summary>
    public void UpdateStatusEntryMeta(Guid measurementId, bool? measurementMetaSyncPending = null,
        int? recordingMetaSyncsPending = null)
    {
        var changed = false;
        var entry = _statusEntries.SingleOrDefault(e => e.MeasurementId == measurementId);
        if (entry == null)
        {
            entry = new WorkerStatusEntry
            {
                MeasurementId = measurementId
            };
            _statusEntries.Add(entry);
            changed = true;
        }

        if (measurementMetaSyncPending.HasValue)
        {
            entry.MeasurementMetaSyncPending = measurementMetaSyncPending.Value;
            changed = true;
        }

        if (recordingMetaSyncsPending.HasValue)
        {
            entry.RecordingSyncsPending = recordingMetaSyncsPending.Value;
            changed = true;
        }

        if (changed)
        {
            StatusChanged?.Invoke(this, new UplinkStateEventArgs(_connectionState));
        }
    }

    /// <summary>
    /// The timestamp replaces the stored one only when it is supplied and different, while
    /// pendingIntervals is always compared and applied. Example: (id, null, 3) on an entry holding
    /// 3 pending raises nothing, and (id, null, 4) stores 4 and raises once.
    /// </summary>
    public void UpdateStatusEntryIntervalData(Guid measurementId, DateTimeOffset? lastIntervalUploaded,
        int pendingIntervals)
    {
        var changed = false;
        var entry = _statusEntries.SingleOrDefault(e => e.MeasurementId == measurementId);
        if (entry == null)
        {
            entry = new WorkerStatusEntry
            {
                MeasurementId = measurementId
            };
            _statusEntries.Add(entry);
            changed = true;
        }

        if (lastIntervalUploaded.HasValue)
        {
            if (entry.LastIntervalUploaded != lastIntervalUploaded.Value)
            {
                entry.LastIntervalUploaded = lastIntervalUploaded.Value;
                changed = true;
            }
        }

        if (entry.PendingIntervals != pendingIntervals)
        {
            entry.PendingIntervals = pendingIntervals;
            changed = true;
        }

        if (changed)
        {
            StatusChanged?.Invoke(this, new UplinkStateEventArgs(_connectionState));
        }
    }

    /// <summary>
    /// Follows the same pattern for events: the last uploaded event id is optional, and the pending
    /// count is required and compared before it is assigned.
    /// </summary>
    public void UpdateStatusEntryEventsData(Guid measurementId, int? lastMeasurementEventIdUploaded, int pendingEvents)
    {
        var changed = false;
        var entry = _statusEntries.SingleOrDefault(e => e.MeasurementId == measurementId);
        if (entry == null)
        {
            entry = new WorkerStatusEntry
            {
                MeasurementId = measurementId
            };
            _statusEntries.Add(entry);
            changed = true;
        }

        if (lastMeasurementEventIdUploaded.HasValue)
        {
            if (entry.LastMeasurementEventIdUploaded != lastMeasurementEventIdUploaded.Value)
            {
                entry.LastMeasurementEventIdUploaded = lastMeasurementEventIdUploaded.Value;
                changed = true;
            }
        }

        if (entry.PendingEvents != pendingEvents)
        {
            entry.PendingEvents = pendingEvents;
            changed = true;
        }

        if (changed)
        {
            StatusChanged?.Invoke(this, new UplinkStateEventArgs(_connectionState));
        }
    }

    /// <summary>
    /// Follows the same pattern for leveling statistics, with an optional last-upload time and a
    /// required pending count.
    /// </summary>
    public void UpdateStatusEntryLevelingStatsData(Guid measurementId, DateTimeOffset? lastLevelingStatsRecordUploaded,
        int pendingLevelingStats)
    {
        var changed = false;
        var entry = _statusEntries.SingleOrDefault(e => e.MeasurementId == measurementId);
        if (entry == null)
        {
            entry = new WorkerStatusEntry
            {
                MeasurementId = measurementId
            };
            _statusEntries.Add(entry);
            changed = true;
        }

        if (lastLevelingStatsRecordUploaded.HasValue)
        {
            if (entry.LastLevelingStatsUploaded != lastLevelingStatsRecordUploaded.Value)
            {
                entry.LastLevelingStatsUploaded = lastLevelingStatsRecordUploaded.Value;
                changed = true;
            }
        }

        if (entry.PendingLevelingStats != pendingLevelingStats)
        {
            entry.PendingLevelingStats = pendingLevelingStats;
            changed = true;
        }

        if (changed)
        {
            StatusChanged?.Invoke(this, new UplinkStateEventArgs(_connectionState));
        }
    }

    /// <summary>
    /// Returns null for a measurement that has had no updates yet. Otherwise it returns the stored
    /// entry itself, so later updates are visible through the returned reference.
    /// </summary>
    public WorkerStatusEntry? GetStatusEntry(Guid measurementId)
    {
        return _statusEntries.SingleOrDefault(e => e.MeasurementId == measurementId);
    }

    /// <summary>
    /// Raised synchronously on the caller's thread, both by the connection state setter and by each
    /// updater.
    /// </summary>
    public event EventHandler<UplinkStateEventArgs>? StatusChanged;
}

/// <summary>
/// The nullable fields stay null until the first upload of that kind is reported, and the counts
/// start at zero.
/// </summary>
public class WorkerStatusEntry
{
    public Guid MeasurementId { get; set; }
    public DateTimeOffset? LastIntervalUploaded { get; set; }
    public int? LastMeasurementEventIdUploaded { get; set; }
    public DateTimeOffset? LastLevelingStatsUploaded { get; set; }
    public int PendingIntervals { get; set; }
    public int PendingEvents { get; set; }
    public int PendingLevelingStats { get; set; }
    public bool MeasurementMetaSyncPending { get; set; }
    public int RecordingSyncsPending { get; set; }
}
