/*
 * Immutable record of one live tick: A/C/Z levels, clip and low flags and recording duration;
 * integrations, spectra and leveler state may be null.
 */
namespace MelriNex.SenseGateway.Models;

public record StreamedLiveValue(
    DateTimeOffset TickDt,
    decimal LeqA,
    decimal LeqC,
    decimal LeqZ,
    decimal MaxFA,
    decimal MaxFC,
    decimal MaxFZ,
    bool Clip,
    bool Low,
    Dictionary<int, StreamedLiveValueIntegration>? Integrations,
    decimal[]? LeqSpectrum,
    decimal[]? MaxFSpectrum,
    TimeSpan RecordingDuration,
    StreamedLiveValueLevelerState? LevelerState
);
