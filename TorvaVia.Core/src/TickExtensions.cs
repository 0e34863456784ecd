using DrabeLix.SensorInterface;
using TorvaVia.Core.Models;

namespace TorvaVia.Core;

/// <summary>
/// Offsets are additive in dB, so a DbA of 1.5 turns a 62.0 Leq1sA into 63.5.
/// </summary>
internal static class TickExtensions
{
    /// <summary>
    /// Returns a copy of the <see cref="Tick"/> with all level values offset by the <see cref="Recording.Offsets"/>
    /// defined in the <see cref="Recording"/> that was produced for the <paramref name="tick"/>.
    /// </summary>
    public static Tick AddOffsets(this Tick tick, Recording recording) => tick with
    {
        Leq1sA = tick.Leq1sA + recording.Offsets.DbA,
        Leq1sC = tick.Leq1sC + recording.Offsets.DbC,
        Leq1sZ = tick.Leq1sZ + recording.Offsets.DbZ,
        Leq1sSpectrum = [.. tick.Leq1sSpectrum.Select(value => value + recording.Offsets.DbZ)],
        MaxFA = tick.MaxFA + recording.Offsets.DbA,
        MaxFC = tick.MaxFC + recording.Offsets.DbC,
        MaxFZ = tick.MaxFZ + recording.Offsets.DbZ,
        MaxFSpectrum = [.. tick.MaxFSpectrum.Select(value => value + recording.Offsets.DbZ)],
    };
}
