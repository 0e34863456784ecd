/*
 * Declares integer version numbers as compile-time constants visible only within this assembly.
 */
namespace TorvaVia.Core.Store;
internal class Constants {
    /// <summary>
    /// Measurement metadata keeps legacy 1 beside current 2; only day summaries share 2, the rest
    /// are 1.
    /// </summary>
    public const int LegacyRecordingMeasurementMetaVersion = 1;
    public const int CurrentMeasurementMetaVersion = 2;
    public const int CurrentRecordingVersion = 1;
    public const int CurrentIntervalTsvVersion = 1;
    public const int CurrentLevelingStatisticsTsvVersion = 1;
    public const int CurrentValueProfileVersion = 1;
    public const int CurrentValueProfileTemplateVersion = 1;
    public const int CurrentLiveScreenConfigsVersion = 1;
    public const int CurrentMeasurementDaySummaryVersion = 2;
    public const int CurrentUserPreferencesVersion = 1;
}
