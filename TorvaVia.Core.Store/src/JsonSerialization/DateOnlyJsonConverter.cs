/*
 * Converts DateOnly to and from JSON strings for System.Text.Json. Writing always uses yyyy-MM-dd.
 * Reading accepts whatever DateOnly.Parse accepts under the current culture, and a null token
 * throws.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaVia.Core.Store.JsonSerialization;


internal class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    static readonly string _format = "yyyy-MM-dd";

    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert,
                                  JsonSerializerOptions options)
    {
        var s = reader.GetString() ?? throw new InvalidOperationException($"Can't read value for type {typeof(DateOnly)}");
        return DateOnly.Parse(s);
    }

    public override void Write(Utf8JsonWriter writer, DateOnly value,
                               JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString(_format));
}
