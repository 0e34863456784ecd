/*
 * Three recording states with fixed numeric values; Stopped is the zero default.
 */
namespace MelriNex.SenseGateway.Models;

public enum RecordingState
{
    Stopped = 0,
    Measuring = 1,
    Interrupted = 2,
}
