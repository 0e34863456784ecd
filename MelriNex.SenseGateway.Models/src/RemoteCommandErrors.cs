/*
 * Holds command error codes as string constants, each a lowercase hyphen-separated token.
 */
namespace MelriNex.SenseGateway.Models;

/// <summary>
/// Because these are const, other assemblies copy the literal values in at compile time, so they
/// see a changed string only after they are rebuilt.
/// </summary>
public static class RemoteCommandErrors
{
    /// <summary>
    /// The string text, not the field name, is the value that appears wherever these codes are
    /// passed or compared.
    /// </summary>
    public const string RemoteControlDisabled = "remote-control-disabled";
    public const string UnknownCommand = "unknown-command";
    public const string InvalidPayload = "invalid-payload";
    public const string MeasurementNotFound = "measurement-not-found";
    public const string MeasurementCompleted = "measurement-completed";
    public const string NoSensor = "no-sensor";
    public const string NoActiveMeasurement = "no-active-measurement";
    public const string AlreadyStarted = "already-started";
    public const string AlreadyStopped = "already-stopped";
    public const string AlreadyActive = "already-active";
    public const string Interrupted = "interrupted";
    public const string SensorError = "sensor-error";
    public const string NotStopped = "not-stopped";
    public const string LevelerNotActive = "leveler-not-active";
    public const string CreatedNotActivated = "created-not-activated";
    public const string OutOfRange = "out-of-range";
    public const string Failed = "failed";
}
