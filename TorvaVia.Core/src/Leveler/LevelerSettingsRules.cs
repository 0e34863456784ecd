using PelroLix;

namespace TorvaVia.Core.Leveler;

/// <summary>
/// Single source of the accepted bounds for the leveler thresholds: limits 40–140 dB,
/// line offsets 0–200 dB.
/// </summary>
public static class LevelerSettingsRules
{
    public const decimal MinLimit = 40m;
    public const decimal MaxLimit = 140m;
    public const decimal MinLineOffset = 0m;
    public const decimal MaxLineOffset = 200m;

    /// <summary>
    /// The first threshold out of bounds, or <c>null</c> if all thresholds lie within the range. The
    /// key lets the message be shown under the right field.
    /// </summary>
    public static (string Key, string Message)? Validate(LevelerSettings settings)
    {
        (string Key, decimal? Value, decimal Min, decimal Max)[] thresholds =
        [
            ("limitValueDbA", settings.LimitValueDbA, MinLimit, MaxLimit),
            ("limitValueDbC", settings.LimitValueDbC, MinLimit, MaxLimit),
            ("limitValueDbZ", settings.LimitValueDbZ, MinLimit, MaxLimit),
            ("lineOffsetDbA", settings.LineOffsetDbA, MinLineOffset, MaxLineOffset),
            ("lineOffsetDbC", settings.LineOffsetDbC, MinLineOffset, MaxLineOffset),
            ("lineOffsetDbZ", settings.LineOffsetDbZ, MinLineOffset, MaxLineOffset),
        ];

        // Only the first out-of-range value is reported, in the array's order, so the UI shows one
        // field at a time.
        foreach (var (key, value, min, max) in thresholds)
        {
            // A null value makes both comparisons false, so unset thresholds pass. Bounds are
            // inclusive, so exactly 40 or 140 dB is accepted.
            if (value < min || value > max)
            {
                return (key, $"{key}: {min} to {max} dB.");
            }
        }

        return null;
    }
}
