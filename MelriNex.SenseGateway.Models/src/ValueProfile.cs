namespace MelriNex.SenseGateway.Models;
/// <summary>
/// Represents a profile of values with their corresponding limits.
/// </summary>
/// <param name="Values">The list of values with their limits.</param>
public record ValueProfile(List<ValueWithLimit> Values);
