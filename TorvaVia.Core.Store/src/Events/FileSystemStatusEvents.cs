using PelroLix;
using TorvaVia.Core.Store.Measurements;

namespace TorvaVia.Core.Store.Events;

/// <summary>
/// The base gets EventType.RecordingStarted from the constructor, so the stored type tag always
/// matches this record.
/// </summary>
internal record class FileSystemRecordingStartedEvent(
    DateTimeOffset Timestamp,
    RecordingStartedReason Reason
): FileSystemEvent(Timestamp, EventType.RecordingStarted)
{
    /// <summary>
    /// The id comes from the caller because the stored record holds only the timestamp and reason.
    /// </summary>
    public RecordingStartedEvent ToDomain(int measurementEventId) =>
        new(Timestamp, measurementEventId, Reason);
    public static FileSystemRecordingStartedEvent FromDomain(
        RecordingStartedEvent domain
    ) => new(domain.Timestamp, domain.Reason);
}

internal record class FileSystemRecordingStoppedEvent(
    DateTimeOffset Timestamp,
    RecordingStoppedReason Reason
): FileSystemEvent(Timestamp, EventType.RecordingStopped)
{
    public RecordingStoppedEvent ToDomain(int measurementEventId) =>
        new(Timestamp, measurementEventId, Reason);
    public static FileSystemRecordingStoppedEvent FromDomain(
        RecordingStoppedEvent domain
    ) => new(domain.Timestamp, domain.Reason);
}

internal record class FileSystemOffsetChangedEvent(
    DateTimeOffset Timestamp,
    FileSystemOffsets Old,
    FileSystemOffsets New
): FileSystemEvent(Timestamp, EventType.OffsetsChanged)
{
    public OffsetChangedEvent ToDomain(int measurementEventId) =>
        new(Timestamp, measurementEventId, Old.ToDomain(), New.ToDomain());
    public static FileSystemOffsetChangedEvent FromDomain(
        OffsetChangedEvent domain
    ) => new(domain.Timestamp, FileSystemOffsets.FromDomain(domain.Old), FileSystemOffsets.FromDomain(domain.New));
}

internal record class FileSystemValueProfileChangedEvent(
    DateTimeOffset Timestamp,
    FileSystemValueProfile Old,
    FileSystemValueProfile New
): FileSystemEvent(Timestamp, EventType.ValueProfileChanged)
{
    public ValueProfileChangedEvent ToDomain(int measurementEventId) =>
        new(Timestamp, measurementEventId, Old.ToDomain(), New.ToDomain());
    /// <summary>
    /// Both profiles go through FileSystemValueProfile.FromDomain, and the domain event's
    /// measurement event id is not carried into the record.
    /// </summary>
    public static FileSystemValueProfileChangedEvent FromDomain(
        ValueProfileChangedEvent domain
    ) => new(domain.Timestamp, FileSystemValueProfile.FromDomain(domain.Old), FileSystemValueProfile.FromDomain(domain.New));
}

internal record class FileSystemUserEvent(
    DateTimeOffset Timestamp,
    string Text
): FileSystemEvent(Timestamp, EventType.UserEvent)
{
    public UserEvent ToDomain(int measurementEventId) =>
        new(Timestamp, measurementEventId, Text);
    public static FileSystemUserEvent FromDomain(
        UserEvent domain
    ) => new(domain.Timestamp, domain.Text);
}
