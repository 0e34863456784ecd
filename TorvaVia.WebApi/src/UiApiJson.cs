using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaVia.WebApi;

/// <summary>
/// Serializer configuration for the UI API, as a
/// <see cref="JsonSerializerOptions"/> instance: the System.Text.Json web
/// defaults plus camel-case string-named enums.
/// </summary>
internal static class UiApiJson
{
    /// <summary>
    /// The Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}

/// <summary>
/// JSON body binding through <see cref="UiApiJson.Options"/>. An empty body or
/// invalid JSON is reported as a <see cref="BadHttpRequestException"/>.
/// </summary>
public record UiBody<T>(T Value)
{
    public static async ValueTask<UiBody<T>> BindAsync(HttpContext context)
    {
        try
        {
            var value = await context.Request.ReadFromJsonAsync<T>(UiApiJson.Options);
            // A body of the JSON literal null deserializes to null and is rejected the same way as
            // a missing value.
            return value is null
                ? throw new BadHttpRequestException("Empty request body.")
                : new UiBody<T>(value);
        }
        catch (JsonException e)
        {
            // Rethrowing as BadHttpRequestException lets ASP.NET Core answer with a client error
            // instead of a server error; the parser message is passed through to the caller.
            throw new BadHttpRequestException("Invalid JSON: " + e.Message, e);
        }
    }
}
