/*
 * Maps each Microsoft.Extensions.Logging level one-to-one onto the telemetry level of the same
 * name.
 */
using Microsoft.Extensions.Logging;
using PelroLix;

namespace TorvaVia.Core.Telemetry;

internal static class LogLevelExtensions
{
    public static TelemetryLogLevel ConvertToTelemetryLogLevel(this LogLevel logLevel)
    {
        // LogLevel.None and undefined values throw ArgumentOutOfRangeException;
        // TelemetryCacheLogger.IsEnabled keeps None from reaching here.
        return logLevel switch
        {
            LogLevel.Trace => TelemetryLogLevel.Trace,
            LogLevel.Debug => TelemetryLogLevel.Debug,
            LogLevel.Information => TelemetryLogLevel.Information,
            LogLevel.Warning => TelemetryLogLevel.Warning,
            LogLevel.Error => TelemetryLogLevel.Error,
            LogLevel.Critical => TelemetryLogLevel.Critical,
            _ => throw new ArgumentOutOfRangeException(nameof(logLevel), logLevel, null)
        };
    }
}
