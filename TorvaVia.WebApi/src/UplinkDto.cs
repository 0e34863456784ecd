namespace TorvaVia.WebApi;

/// <summary>
/// Uplink-status snapshot — the connection state of the off-site uplink and the
/// counters of data still waiting to be sent.
/// </summary>
public record UplinkDto(
    string? ConnectionState,
    int PendingIntervals,
    int PendingEvents,
    int PendingLevelingStats,
    bool MeasurementMetaSyncPending,
    int RecordingSyncsPending);
