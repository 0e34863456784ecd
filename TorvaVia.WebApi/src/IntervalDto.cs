/*
 * Positional records that carry one interval's weighted levels and spectra, plus leveler settings
 * with per-weighting limits and offsets and a mode.
 */
using PelroLix;

namespace TorvaVia.WebApi;

/// <summary>
/// The arrays and the flag list compare by reference under record equality.
/// </summary>
public record IntervalDto(
    DateTimeOffset IntervalTo,
    int SecondsIntegrated,
    List<string> StateFlags,
    decimal LeqA,
    decimal LeqC,
    decimal LeqZ,
    decimal MaxFA,
    decimal MaxFC,
    decimal MaxFZ,
    decimal[] LeqSpectrum,
    decimal[] MaxFSpectrum
);

public record LevelerSettingsDto(
    decimal? LimitValueDbA,
    decimal? LimitValueDbC,
    decimal? LimitValueDbZ,
    decimal? LineOffsetDbA,
    decimal? LineOffsetDbC,
    decimal? LineOffsetDbZ,
    LevelerModes Mode
);
