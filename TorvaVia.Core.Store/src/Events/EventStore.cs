/*
 * Keeps each measurement's event log as a JSON array in events.json inside that measurement's
 * directory. Domain Event records are converted to and from file-system records on every read and
 * write. AddEvent runs under a shared semaphore: it reads the whole list, assigns the next
 * MeasurementEventId and rewrites the file. The GetEvents variants read the file and filter in
 * memory. Reading gives ids to stored events that lack one, and the next write stores those ids.
 */
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PelroLix;
using ObraTo;

namespace TorvaVia.Core.Store.Events;

internal class EventStore : FileSystemStoreBase, IEventStore
{
    protected const string EventsFileName = "events.json";
    /// <summary>
    /// These Newtonsoft settings are shared by reads and writes. Date strings are parsed as
    /// DateTimeOffset so their offsets survive, and enums are written as their names rather than as
    /// numbers.
    /// </summary>
    readonly JsonSerializerSettings _serializerSettings = new()
    {
        DateParseHandling = DateParseHandling.DateTimeOffset,
        Converters =
        [
            new FileSystemEventsJsonConverter(),
            new StringEnumConverter()
        ]
    };

    /// <summary>
    /// Static, so a single lock covers all instances: adding an event reads, extends and rewrites
    /// events.json, and parallel adds would otherwise take the same id and drop each other's event.
    /// </summary>
    private static readonly SemaphoreSlim _addEventSemaphore = new(1, 1);

    public EventStore(IFileSystem fileSystem, ILoggerFactory loggerFactory) : base(fileSystem, loggerFactory)
    {
    }

    /// <summary>
    /// The semaphore is held across the read, the id assignment and the write. Releasing it in
    /// finally means a failed read or write does not block every later add.
    /// </summary>
    public async Task AddEvent(Guid measurementId, Event eventData)
    {
        await _addEventSemaphore.WaitAsync();
        try
        {
            var events = await ReadFromDisk(measurementId);
        
            // The next id is one past the highest existing id, not the count, so gaps are kept:
            // ids 0, 1 and 4 give 5. An empty or missing file gives 0.
            var nextId = events.Count == 0 ? 0 : events.Max(e => e.MeasurementEventId) + 1;
        
            // Fill in MeasurementEventId and Origin (if not already set by the caller)
            var newEvent = eventData with { MeasurementEventId = nextId, Origin = eventData.Origin ?? EventOriginScope.Current };
        
            events.Add(newEvent);
        
            await WriteToDisk(measurementId, events);
        }
        finally
        {
            _addEventSemaphore.Release();
        }
    }

    public Task<List<Event>> GetEvents(Guid measurementId)
    {
        return ReadFromDisk(measurementId);
    }

    /// <summary>
    /// Events are kept when their timestamp's DateTime (its clock time without the offset) is at or
    /// after the window start and strictly before the end.
    /// </summary>
    public async Task<List<Event>> GetEvents(Guid measurementId, DateOnly day, TimeOnly dayBoundary)
    {
        var (from, to) = TimeHelper.GetMeasurementDayBoundaries(day, dayBoundary);
        
        var events = await ReadFromDisk(measurementId);
        
        var result = events.Where(e =>
            e.Timestamp.DateTime >= from.DateTime &&
            e.Timestamp.DateTime < to.DateTime);
        
        return result.ToList();
    }

    /// <summary>
    /// With no id, every event is returned. With id 3, only events whose MeasurementEventId is
    /// above 3 are returned, so passing the last id seen returns only later events.
    /// </summary>
    public async Task<List<Event>> GetEventsAfter(Guid measurementId, int? afterMeasurementEventId)
    {
        IEnumerable<Event> events = await ReadFromDisk(measurementId);
        
        if (afterMeasurementEventId.HasValue)
        {
            events = events.Where(e => e.MeasurementEventId > afterMeasurementEventId.Value);
        }
        
        return events.ToList();
    }
    
    /// <summary>
    /// A missing file reads as an empty list. Stored events without an id are numbered from 0 by
    /// timestamp order among just those events. The lookup uses reference equality because
    /// identical records would otherwise collide as dictionary keys.
    /// </summary>
    private async Task<List<Event>> ReadFromDisk(Guid measurementId)
    {
        var directory = FileSystemPaths.GetMeasurementDirectoryPath(measurementId);
        var eventsFilePath = Path.Combine(directory, EventsFileName);

        if (!FileSystem.AccessFileSystem(fs => fs.File.Exists(eventsFilePath)))
        {
            // No events yet
            return [];
        }

        var json = await FileSystem.AccessFileSystem(async fs => await fs.File.ReadAllTextAsync(eventsFilePath));
        // Content that deserializes to null, such as the literal null, raises
        // InvalidOperationException naming the file.
        var fileSystemEvents = JsonConvert.DeserializeObject<List<FileSystemEvent>>(json, _serializerSettings) ?? throw new InvalidOperationException($"Failed to deserialize file '{eventsFilePath}'");

        // Old events don't have an ID set, give an Id to all events missing an ID based on the Timestamp.
        var legacyIds = fileSystemEvents
            .Where(fse => !fse.Id.HasValue)
            .OrderBy(fse => fse.Timestamp)
            .Select((fse, i) => (fse, i))
            .ToDictionary(x => x.fse, x => x.i, ReferenceEqualityComparer.Instance);
        
        // Restore missing event ids for old legacy events, then order by Timestamp and Id
        return fileSystemEvents
            .Select(fse => (fse, Id: fse.Id ?? legacyIds[fse]))
            .OrderBy(x => x.fse.Timestamp)
            .ThenBy(x => x.Id)
            .Select(x => ToDomain(x.fse, x.Id))
            .ToList();
    }

    static Event ToDomain(FileSystemEvent fileSystemEvent, int i) =>
        (fileSystemEvent switch
        {
            FileSystemRecordingStartedEvent eventData => eventData.ToDomain(i),
            FileSystemRecordingStoppedEvent eventData => eventData.ToDomain(i),
            FileSystemValueProfileChangedEvent eventData => eventData.ToDomain(i),
            FileSystemOffsetChangedEvent eventData => eventData.ToDomain(i),
            FileSystemUserEvent eventData => eventData.ToDomain(i),
            FileSystemLevelerSettingsChangedEvent eventData => eventData.ToDomain(i),
            FileSystemLevelerBypassChangedEvent eventData => eventData.ToDomain(i),
            FileSystemExcludedRangesChangedEvent eventData => eventData.ToDomain(i),
            not null => fileSystemEvent.ToDomain(i),
            _ => throw new ArgumentException("Unknown file system event type"),
        })
       with { Origin = fileSystemEvent.Origin?.ToDomain() };
    
    private async Task WriteToDisk(Guid measurementId, List<Event> events)
    {
        var directory = FileSystemPaths.GetMeasurementDirectoryPath(measurementId);
        var eventsFilePath = Path.Combine(directory, EventsFileName);

        var fileSystemEvents = FromDomain(events);

        var json = JsonConvert.SerializeObject(fileSystemEvents, _serializerSettings);

        await FileSystem.LockAccessFileSystem(async fs =>
        {
            await fs.File.WriteAllTextAsyncViaTempFile(eventsFilePath, json);
            return;
        });
    }

    /// <summary>
    /// Each domain type maps to its file-system type, and other non-null events map to the base
    /// record. The assigned MeasurementEventId is written as Id, so legacy events keep their
    /// generated ids from then on.
    /// </summary>
    static List<FileSystemEvent> FromDomain(List<Event> events) =>
        events.Select(eventData => (eventData switch
        {
            RecordingStartedEvent data => FileSystemRecordingStartedEvent.FromDomain(data),
            RecordingStoppedEvent data => FileSystemRecordingStoppedEvent.FromDomain(data),
            ValueProfileChangedEvent data => FileSystemValueProfileChangedEvent.FromDomain(data),
            OffsetChangedEvent data => FileSystemOffsetChangedEvent.FromDomain(data),
            UserEvent data => FileSystemUserEvent.FromDomain(data),
            LevelerSettingsChangedEvent data => FileSystemLevelerSettingsChangedEvent.FromDomain(data),
            LevelerBypassChangedEvent data => FileSystemLevelerBypassChangedEvent.FromDomain(data),
            ExcludedRangesChangedEvent data => FileSystemExcludedRangesChangedEvent.FromDomain(data),
            not null => FileSystemEvent.FromDomain(eventData),
            _ => throw new ArgumentException("Unknown event type"),
        }) with
        {
            // Domain events carry their Id and Origin, so round-trip them both.
            Origin = FileSystemEventOrigin.FromDomain(eventData.Origin),
            Id = eventData.MeasurementEventId,
        }).ToList();
}
