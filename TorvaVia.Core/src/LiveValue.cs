namespace TorvaVia.Core;

/// <summary>
/// Represents all time weightings and integrations related to a measurement tick - instance of capture
/// </summary>
/// <param name="TickDt">
/// Date and time (with offset) of the measurement tick - instance !of capture!
/// </param>
/// <param name="RecordingDuration">
/// Duration of the measurement for a tick.
/// </param>
public record LiveValue(DateTimeOffset TickDt, TimeSpan RecordingDuration, decimal LeqA, decimal LeqC, decimal LeqZ, decimal MaxFA, decimal MaxFC, decimal MaxFZ, bool Clip, bool Low, Dictionary<int, LiveValueIntegration> Integrations, decimal[] LeqSpectrum, decimal[] MaxFSpectrum);
