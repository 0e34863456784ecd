/*
 * Timestamped record of two channels' readings, merged into line values.
 */
namespace DrabeLix.LevelerInterface;

public record LevelReading(
    DateTimeOffset Timestamp,
    float Ch1Z,
    float Ch1A,
    float Ch1C,
    float Ch2Z,
    float Ch2A,
    float Ch2C)
{
    public const float MinusInfinity = -150f;

    /// <summary>
    /// Takes the larger channel value, e.g. Ch1Z -20 and Ch2Z -35 give -20.
    /// </summary>
    public float LineZ => Math.Max(Ch1Z, Ch2Z);
    public float LineA => Math.Max(Ch1A, Ch2A);
    public float LineC => Math.Max(Ch1C, Ch2C);
}
