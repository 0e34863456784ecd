/*
 * Builds the on-disk locations of measurement data under one base directory, which is resolved on
 * first use and then cached for the process. The base comes from the TORVAVIA_DATA environment
 * variable when it holds text, otherwise from a per-OS default, and every other path nests beneath
 * it by measurement id and, for recordings, by recording id.
 */
namespace TorvaVia.Core;

public static class FileSystemPaths
{
    const string _measurementsDirectoryName = "Measurements";

    const string _recordingsDirectoryName = "Recordings";
    const string _measurementDataDirectoryName = "MeasurementData";
    const string _levelingStatisticsDataDirectoryName = "LevelingStatisticsData";

    /// <summary>
    /// Stays null until TorvaViaAppDataBasePath is first read, so a change to TORVAVIA_DATA after
    /// that read is not picked up.
    /// </summary>
    private static string? _appDataBasePath;

    public static string TorvaViaAppDataBasePath =>
        _appDataBasePath ??= GetOsDependantBasePath();

    public static string MeasurementsBasePath =>
        Path.Combine(TorvaViaAppDataBasePath, _measurementsDirectoryName);

    /// <summary>
    /// The layout is &lt;base&gt;/Measurements/&lt;id&gt;/MeasurementData, with the id written in
    /// "D" form as hyphenated hex digits.
    /// </summary>
    public static string GetMeasurementDirectoryPath(Guid measurementId) =>
        Path.Combine(MeasurementsBasePath, measurementId.ToString("D"));

    public static string GetRecordingsDirectoryPath(Guid measurementId) =>
        Path.Combine(GetMeasurementDirectoryPath(measurementId), _recordingsDirectoryName);

    /// <summary>
    /// Yields
    /// &amp;lt;base&amp;gt;/Measurements/&amp;lt;measurementId&amp;gt;/Recordings/&amp;lt;recordingId&amp;gt;,
    /// with both ids in "D" form.
    /// </summary>
    public static string GetRecordingDirectoryPath(Guid measurementId, Guid recordingId) =>
        Path.Combine(GetRecordingsDirectoryPath(measurementId), recordingId.ToString("D"));

    public static string GetMeasurementDataDirectoryPath(Guid measurementId) =>
        Path.Combine(GetMeasurementDirectoryPath(measurementId), _measurementDataDirectoryName);

    public static string GetLevelingStatisticsDataDirectoryPath(Guid measurementId) =>
        Path.Combine(GetMeasurementDirectoryPath(measurementId), _levelingStatisticsDataDirectoryName);

    private static string GetOsDependantBasePath()
    {
        var dataPathOverride = Environment.GetEnvironmentVariable("TORVAVIA_DATA");
        // A blank or whitespace-only value is ignored and falls through to the per-OS default.
        if (!string.IsNullOrWhiteSpace(dataPathOverride))
        {
            // The override is used as given, with no "TorvaVia" folder appended as in the defaults
            // below.
            return dataPathOverride;
        }

        if (System.OperatingSystem.IsMacOS())
        {
            // On macOS this resolves under the home folder, as ~/Library/TorvaVia.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "TorvaVia");
        }

        if (System.OperatingSystem.IsLinux())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".TorvaVia");
        }

        // Any OS other than macOS and Linux, Windows included, uses the roaming ApplicationData
        // folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvaVia");
    }
}
