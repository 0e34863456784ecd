/*
 * Carries diagnostic counters as a measure value timestamped by DiagnosticsTo, with two fixed
 * per-interval count constants.
 */
namespace DrabeLix.SensorInterface
{
    public record Diagnostics(DateTimeOffset DiagnosticsTo, uint BuffersReceived, uint TicksProcessed, uint LoopTimeMaxMs, uint SaiErrors, uint LostFFrames, uint LostTicks, uint TxDropped) : MeasureValue(DiagnosticsTo)
    {
        public const uint BuffersPerInterval = 60000;
        public const uint TicksPerInterval = 60;
    }
}
