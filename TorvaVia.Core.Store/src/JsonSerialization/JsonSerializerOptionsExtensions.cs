/*
 * Registers DateOnlyJsonConverter on the given options and returns that same instance, so calls
 * can chain.
 */
using System.Text.Json;

namespace TorvaVia.Core.Store.JsonSerialization;

internal static class JsonSerializerOptionsExtensions
{
    public static JsonSerializerOptions WithDateOnlyConverter(this JsonSerializerOptions options)
    {
        options.Converters.Add(new DateOnlyJsonConverter());
        return options;
    }
}
