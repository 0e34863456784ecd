/*
 * Static checks for user-supplied measurement settings. Each validator returns null when the input
 * passes. Otherwise it stops at the first failing rule and returns a (Field, Message) pair, where
 * Field is a path such as "valueProfile.values[2].valueSpec". Time-based checks take the caller's
 * `now` and an optional completion time instead of reading the clock themselves.
 */
using PelroLix;
using TorvaVia.Core.ValueProfiles;

namespace TorvaVia.Core;

public static class MeasurementRules
{
    public const int MaxCommentLength = 500;
    public const int MaxExcludedRanges = 50;
    public const int MaxExcludedRangeCommentLength = 200;
    /// <summary>
    /// Day boundaries may range from midnight to this time, inclusive.
    /// </summary>
    public static readonly TimeOnly LatestDayBoundary = new(06, 00);

    public static (string Field, string Message)? ValidateValueProfile(ValueProfile? profile)
    {
        // A missing profile counts as valid; only a supplied profile must contain values.
        if (profile == null) return null;

        if (profile.Values.Count == 0)
        {
            return ("valueProfile", "At least one value.");
        }

        for (var i = 0; i < profile.Values.Count; i++)
        {
            var v = profile.Values[i];

            ValueSpec spec;
            try
            {
                // Parsing runs first, so the later checks on this entry can rely on a well-formed
                // spec.
                spec = ValueSpec.FromString(v.ValueSpec);
            }
            catch (ArgumentException)
            {
                return ($"valueProfile.values[{i}].valueSpec", "Invalid value spec.");
            }

            if (spec.IntegrationMinutes < 1 || spec.IntegrationMinutes > 60)
            {
                return ($"valueProfile.values[{i}].valueSpec", "1 to 60 minutes.");
            }

            // All three limits must lie within 0–150 inclusive, so for example 150 passes and 151
            // fails.
            if (new[] { v.UpperLimit, v.UpperWarning, v.UpperNotification }.Any(l => l is < 0 or > 150))
            {
                return ($"valueProfile.values[{i}]", "Limits from 0 to 150 dB.");
            }

            // Specs are compared by their re-parsed ToString form, so two spellings that parse to
            // the same spec count as duplicates. Each entry is checked only against earlier
            // entries; for example, at i = 2 it is compared with entries 0 and 1. Those earlier
            // entries already parsed in previous iterations, so re-parsing them cannot throw here.
            if (profile.Values.Take(i).Any(earlier => ValueSpec.FromString(earlier.ValueSpec).ToString() == spec.ToString()))
            {
                return ($"valueProfile.values[{i}].valueSpec", "Each value only once.");
            }
        }

        return null;
    }

    public static (string Field, string Message)? ValidateExcludedRanges(
        IReadOnlyList<ExcludedRange> ranges, DateTimeOffset now, DateTimeOffset? completedAt = null)
    {
        if (ranges.Count > MaxExcludedRanges)
        {
            return ("ranges", $"At most {MaxExcludedRanges} ranges.");
        }

        // Id uniqueness is checked over the whole list before any single range is examined.
        if (ranges.Select(r => r.Id).Distinct().Count() != ranges.Count)
        {
            return ("ranges", "Each id only once.");
        }

        for (var i = 0; i < ranges.Count; i++)
        {
            var r = ranges[i];
            if (r.From >= r.To)
            {
                return ($"ranges[{i}]", "From before To.");
            }
            // A one-minute margin is allowed. With now = 12:00, a To of 12:01 passes and 12:01:01
            // fails.
            if (r.To > now.AddMinutes(1))
            {
                return ($"ranges[{i}].to", "Not in the future.");
            }
            // This check applies only when a completion time is supplied.
            if (completedAt is { } done && r.To > done)
            {
                return ($"ranges[{i}].to", "Not after the completion of the measurement.");
            }
            // A null comment gives a null length, and the comparison is then false, so a missing
            // comment passes. Surrounding whitespace is not counted.
            if (r.Comment?.Trim().Length > MaxExcludedRangeCommentLength)
            {
                return ($"ranges[{i}].comment", $"At most {MaxExcludedRangeCommentLength} characters.");
            }
        }

        return null;
    }

    public static (string Field, string Message)? ValidateComment(
        string? text, DateTimeOffset timestamp, DateTimeOffset now, DateTimeOffset? completedAt = null)
    {
        // A null or whitespace-only text becomes "" and fails the Required check.
        var trimmedText = text?.Trim() ?? "";
        if (trimmedText.Length == 0)
        {
            return ("text", "Required.");
        }
        if (trimmedText.Length > MaxCommentLength)
        {
            return ("text", $"At most {MaxCommentLength} characters.");
        }
        // Uses the same one-minute margin as the excluded-range check.
        if (timestamp > now.AddMinutes(1))
        {
            return ("timestamp", "Not in the future.");
        }
        if (completedAt is { } done && timestamp > done)
        {
            return ("timestamp", "Not after the completion of the measurement.");
        }

        return null;
    }

    public static (string Field, string Message)? ValidateName(string? name)
        => string.IsNullOrWhiteSpace(name) ? ("name", "Required.") : null;

    /// <summary>
    /// Any value up to 06:00 on a whole half hour passes. For example, 05:30 passes, 01:15 fails
    /// the minute check, and 06:30 fails the upper bound.
    /// </summary>
    public static (string Field, string Message)? ValidateDayBoundary(TimeOnly dayBoundary)
        => dayBoundary > LatestDayBoundary || dayBoundary.Minute % 30 != 0 || dayBoundary.Second != 0 || dayBoundary.Millisecond != 0
            ? ("dayBoundary", "00:00 to 06:00 in 30 minute steps.")
            : null;
}
