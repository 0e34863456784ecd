namespace MelriNex.SenseGateway.Models;
/// <summary>
/// Represents a value with its associated upper limit, warning, and notification thresholds.
/// </summary>
/// <param name="ValueSpec">The specification of the value (e.g., frequency band or weighting).</param>
/// <param name="UpperLimit">The upper limit threshold for the value.</param>
/// <param name="UpperWarning">The upper warning threshold for the value.</param>
/// <param name="UpperNotification">The upper notification threshold for the value.</param>
public record ValueWithLimit(string ValueSpec, decimal? UpperLimit, decimal? UpperWarning, decimal? UpperNotification);
