using ObraTo;

namespace PelroLix;

public record RecordingWithResolvedBounds<T>(T Recording, DateTimeOffset From, DateTimeOffset To) where T : ICoreRecording;

public static class MeasurementDataExtensions
{
    /// <summary>
    /// To fix issue with exclusive intervals, resolves open recording end (last one, null To) as shared with next recording,
    /// missing To assigned DateTimeOffset.MaxValue for inclusive comparisons, ordered ascending by From
    /// </summary>
    /// <param name="recordings">Recordings</param>
    /// <typeparam name="T">Any ICoreRecording type</typeparam>
    /// <returns>Recordings with resolved dates</returns>
    public static IEnumerable<RecordingWithResolvedBounds<T>> FixupRecordingBounds<T>(
        this IEnumerable<T> recordings) where T : ICoreRecording
    {
        var result = new List<RecordingWithResolvedBounds<T>>();
        var nextKnownFrom = DateTimeOffset.MaxValue;
        // Processed from the latest From backwards, so each recording knows the From of the one
        // after it. Insert(0) restores ascending order.
        foreach (var recording in recordings.OrderByDescending(r => r.From))
        {
            var recordingTo = recording.To;
            // Only a missing To is extended up to the next recording's From; a closed To stays. The
            // latest open recording gets DateTimeOffset.MaxValue.
            if (!recordingTo.HasValue)
                recordingTo = nextKnownFrom;
            result.Insert(0, new RecordingWithResolvedBounds<T>(recording, recording.From, recordingTo.Value));
            nextKnownFrom = recording.From;
        }

        return result;
    }
    /// <summary>
    /// Filters intervals to those ending within the bounds of the given recording.
    /// </summary>
    /// <param name="intervals">Intervals to analyze</param>
    /// <param name="recording">Bounds of current recording/cert to verify</param>
    /// <typeparam name="TInterval">Subtype of ICoreInterval</typeparam>
    /// <typeparam name="TRecording">Subtype of ICoreRecording</typeparam>
    public static IReadOnlyCollection<TInterval> FilterForRecording<TInterval, TRecording>(
        this IReadOnlyCollection<TInterval> intervals, RecordingWithResolvedBounds<TRecording> recording)
        where TInterval : ICoreInterval
        where TRecording : ICoreRecording
    {
        return intervals.Where(interval => interval.IsInRecording(recording)).ToList();
    }

    private static bool IsInRecording<TInterval, TRecording>(this TInterval interval,
        RecordingWithResolvedBounds<TRecording>? recording)
        where TInterval : ICoreInterval
        where TRecording : ICoreRecording
    {
        // From is exclusive and To inclusive, so an interval ending exactly at a shared boundary
        // belongs to the earlier recording.
        return recording != null && interval.IntervalTo > recording.From && interval.IntervalTo <= recording.To;
    }

    public static TRecording? GetRecordingForTimestamp<TRecording>(this IEnumerable<TRecording> recordings,
        DateTimeOffset? intervalTo) where TRecording : class, ICoreRecording
    {
        if (!intervalTo.HasValue) return null;

        var selectedRecording = recordings.FixupRecordingBounds()
            .FirstOrDefault(r => r.From <= intervalTo && r.To >= intervalTo);
        return selectedRecording?.Recording;
    }

    public static IEnumerable<RecordingWithResolvedBounds<TRecording>> FilterForMeasurementDay<TRecording>(
        this IEnumerable<RecordingWithResolvedBounds<TRecording>> recordings, DateOnly day, TimeOnly dayBoundary)
        where TRecording : ICoreRecording
    {
        // Keeps recordings whose measurement-date span overlaps the given day, using the same day
        // boundary for both ends.
        return recordings.Where(r =>
            TimeHelper.GetMeasurementDate(r.From, dayBoundary) <= day &&
            TimeHelper.GetMeasurementDate(r.To, dayBoundary) >= day);
    }

    /// <summary>
    /// Adds sensor offsets from recordings to intervals, passing intervals that are outside of any recording unchanged.
    /// Sorts them ascending by IntervalTo
    /// </summary>
    /// <param name="intervals">Intervals to process</param>
    /// <param name="measurement">Measurement metadata with recordings</param>
    public static IEnumerable<ICoreInterval> AddOffsets
        (this IEnumerable<ICoreInterval> intervals, ICoreMeasurement measurement)
    {
        var recordingsWithFixedBounds = measurement.CoreRecordings.FixupRecordingBounds()
            .ToList();
        // Intervals are visited in time order, so the current recording is searched for again only
        // when an interval falls outside it.
        var curRecording = recordingsWithFixedBounds.FirstOrDefault();
        foreach (var interval in intervals.OrderBy(i => i.IntervalTo))
        {
            if (!interval.IsInRecording(curRecording))
            {
                curRecording = recordingsWithFixedBounds.FirstOrDefault(r => interval.IsInRecording(r));
            }

            // data out of recording is passed without offsets
            if (curRecording != null)
                yield return interval.CloneWithOffsets(curRecording.Recording.OffsetA,
                    curRecording.Recording.OffsetC, curRecording.Recording.OffsetZ);
            else yield return interval;
        }
    }

    public static IEnumerable<LimitStateTimeFrame> FilterForMeasurementDay(
        this IEnumerable<LimitStateTimeFrame> limitStateFrames, DateOnly day, TimeOnly dayBoundary)
    {
        // Keeps frames whose measurement-date span overlaps the day, including frames that cross
        // the day boundary.
        return limitStateFrames.Where(r =>
            TimeHelper.GetMeasurementDate(r.From, dayBoundary) <= day &&
            TimeHelper.GetMeasurementDate(r.To, dayBoundary) >= day);
    }
}
