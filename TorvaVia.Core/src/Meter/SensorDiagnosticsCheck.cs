/*
 * Compares each sensor diagnostics report with the previous one and with the ticks counted in
 * between. It returns one finding per counter that changed, plus one for ticks the sensor
 * processed but that were not received.
 */
using DrabeLix.SensorInterface;

namespace TorvaVia.Core.Meter;

class SensorDiagnosticsCheck
{
    private Diagnostics? _last;
    private long _ticksReceived;

    public void TickReceived()
    {
        _ticksReceived++;
    }

    public IReadOnlyList<(SensorDiagnosticsFinding finding, long count)> Check(Diagnostics diagnostics)
    {
        List<(SensorDiagnosticsFinding finding, long count)> findings = new();

        var lastDiagnostics = _last;
        var ticksReceived = _ticksReceived;
        _last = diagnostics;
        // State is swapped before the null check, so the first report only becomes the baseline.
        _ticksReceived = 0;

        if (lastDiagnostics == null)
        {
            return findings;
        }

        var ticksProcessed = diagnostics.TicksProcessed - lastDiagnostics.TicksProcessed;
        // For example, TicksProcessed going from 100 to 160 while 58 ticks were received gives
        // TicksLostInTransfer with a count of 2.
        if (ticksReceived < ticksProcessed)
        {
            findings.Add((SensorDiagnosticsFinding.TicksLostInTransfer, ticksProcessed - ticksReceived));
        }

        Add(findings, SensorDiagnosticsFinding.BytesNotTransmitted, lastDiagnostics.TxDropped, diagnostics.TxDropped);
        Add(findings, SensorDiagnosticsFinding.TicksLostInSensor, lastDiagnostics.LostTicks, diagnostics.LostTicks);
        Add(findings, SensorDiagnosticsFinding.AudioErrors, lastDiagnostics.SaiErrors, diagnostics.SaiErrors);

        return findings;
    }

    private static void Add(List<(SensorDiagnosticsFinding finding, long count)> findings, SensorDiagnosticsFinding finding, uint before, uint now)
    {
        // Counters are compared in uint arithmetic, and any nonzero difference becomes a finding;
        // before 3 and now 5 yields 2.
        var diff = now - before;
        if (diff > 0)
        {
            findings.Add((finding, diff));
        }
    }
}
