/*
 * A log entry with logger, level, message and exception details; template and exception message
 * default to null.
 */
namespace PelroLix;

public record TelemetryLog(
  DateTimeOffset Timestamp,
  string Logger,
  TelemetryLogLevel LogLevel,
  string Message,
  string ExceptionTypeName,
  string ExceptionStackTrace,
  string? MessageTemplate = null,
  string? ExceptionMessage = null
) : TelemetryPayload(Timestamp);
