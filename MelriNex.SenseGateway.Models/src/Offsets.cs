namespace MelriNex.SenseGateway.Models;
/// <summary>
/// Represents the offsets for different weightings.
/// </summary>
/// <param name="DbA">The offset for A-weighting.</param>
/// <param name="DbC">The offset for C-weighting.</param>
/// <param name="DbZ">The offset for Z-weighting.</param>
public record Offsets(decimal DbA, decimal DbC, decimal DbZ);
