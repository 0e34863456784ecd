/*
 * An ILogger that turns each log call at Information level or above into a TelemetryLog in a
 * shared TelemetryBuffer. The entry records the rendered message, the raw message template and the
 * chain of exception messages. Scopes are not supported.
 */
using Microsoft.Extensions.Logging;
using PelroLix;

namespace TorvaVia.Core.Telemetry;

internal class TelemetryCacheLogger : ILogger
{
    private readonly TelemetryBuffer _telemetryBuffer;
    private readonly string _loggerName;


    public TelemetryCacheLogger(string name, TelemetryBuffer telemetryBuffer)
    {
        _telemetryBuffer = telemetryBuffer;
        _loggerName = name;
    }


    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        // Formatting happens only after the level check, so Trace and Debug calls never render a
        // message.
        var renderedMessage = formatter(state, exception);

        _telemetryBuffer.Add(new TelemetryLog(
            ObraTo.WallClock.Now,
            _loggerName,
            logLevel.ConvertToTelemetryLogLevel(),
            renderedMessage,
            exception?.GetType().Name,
            exception?.StackTrace,
            MessageTemplate(state),
            ExceptionMessages(exception)));
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // only Information, Warning, Error & Critical
        return logLevel >= LogLevel.Information && logLevel < LogLevel.None;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        return null;
    }

    private static string? MessageTemplate<TState>(TState state)
    {
        if (state is not IReadOnlyList<KeyValuePair<string, object?>> kvps) return null;
        // Structured logging state exposes the unformatted template under the {OriginalFormat}
        // key; any other state type yields null.
        return kvps.FirstOrDefault(v => v.Key == "{OriginalFormat}").Value as string;
    }

    internal static string? ExceptionMessages(Exception? exception)
    {
        var messages = new List<string>();
        // Walks outward to inner exceptions; for example, an IOException wrapping a
        // SocketException gives "IOException: a ---> SocketException: b". No exception yields null
        // rather than an empty string.
        for (var current = exception; current is not null; current = current.InnerException)
            messages.Add($"{current.GetType().Name}: {current.Message}");
        return messages.Count == 0 ? null : string.Join(" ---> ", messages);
    }
}
