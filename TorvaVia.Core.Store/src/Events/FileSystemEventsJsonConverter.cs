/*
 * Reads stored events from JSON as their concrete record types. Each object is loaded whole, its
 * EventType property is read, and the object is deserialized as the matching record; four event
 * types carry nothing beyond the base event. Writing is turned off, so the serializer writes these
 * records with its normal handling.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelroLix;

namespace TorvaVia.Core.Store.Events;

internal class FileSystemEventsJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => typeof(FileSystemEvent).IsAssignableFrom(objectType);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // Loading the whole object first lets the type be read before a concrete type is picked,
        // whatever order the properties come in.
        var jsonObject = JObject.Load(reader);
        // A missing EventType gives null, which falls to the default arm and throws, as does any
        // value not listed.
        var eventType = jsonObject["EventType"]?.ToObject<EventType>();
        return eventType switch
        {
            EventType.MeasurementCreated => jsonObject.ToObject<FileSystemEvent>(),
            EventType.MeasurementActivated => jsonObject.ToObject<FileSystemEvent>(),
            EventType.RecordingStarted => jsonObject.ToObject<FileSystemRecordingStartedEvent>(),
            EventType.RecordingStopped => jsonObject.ToObject<FileSystemRecordingStoppedEvent>(),
            EventType.OffsetsChanged => jsonObject.ToObject<FileSystemOffsetChangedEvent>(),
            EventType.ValueProfileChanged => jsonObject.ToObject<FileSystemValueProfileChangedEvent>(),
            EventType.UserEvent => jsonObject.ToObject<FileSystemUserEvent>(),
            EventType.LevelerSettingsChanged => jsonObject.ToObject<FileSystemLevelerSettingsChangedEvent>(),
            EventType.LevelerBypassChanged => jsonObject.ToObject<FileSystemLevelerBypassChangedEvent>(),
            EventType.MeasurementReopened => jsonObject.ToObject<FileSystemEvent>(),
            EventType.MeasurementClosed => jsonObject.ToObject<FileSystemEvent>(),
            EventType.ExcludedRangesChanged => jsonObject.ToObject<FileSystemExcludedRangesChangedEvent>(),
            _ => throw new NotImplementedException($"Unknown event type {eventType}")
        };
    }

    /// <summary>
    /// Because this is false, WriteJson is never called.
    /// </summary>
    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => throw new NotImplementedException();
}
