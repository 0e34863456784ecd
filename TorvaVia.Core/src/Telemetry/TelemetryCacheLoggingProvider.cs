/*
 * Hands out one TelemetryCacheLogger per category name, matched case-insensitively, all writing
 * into the same buffer. Dispose only forgets the cached loggers.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace TorvaVia.Core.Telemetry;

internal class TelemetryCacheLoggingProvider : ILoggerProvider
{
    private readonly TelemetryBuffer _buffer;
    private readonly ConcurrentDictionary<string, TelemetryCacheLogger> _loggers = new(StringComparer.OrdinalIgnoreCase);

    public TelemetryCacheLoggingProvider(TelemetryBuffer buffer)
    {
        _buffer = buffer;
    }

    public ILogger CreateLogger(string categoryName) => _loggers.GetOrAdd(categoryName, name => new TelemetryCacheLogger(name, _buffer));

    public void Dispose()
    {
        _loggers.Clear();
    }
}
