/*
 * Public recording states, plus an internal enum of sensor diagnostics findings.
 */
namespace TorvaVia.Core.Meter;

public enum RecordingState {
    Stopped,
    Measuring,
    Interrupted,
}

enum SensorDiagnosticsFinding {
    TicksLostInTransfer,
    BytesNotTransmitted,
    TicksLostInSensor,
    AudioErrors,
}
