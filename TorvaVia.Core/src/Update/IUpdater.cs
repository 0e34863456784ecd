/*
 * Update contract that names the stable and beta channels, reports update support and any issues,
 * and checks for a version. It installs the latest release while reporting progress as an optional
 * percent paired with a step.
 */
namespace TorvaVia.Core.Update;

public interface IUpdater {
    const string StableChannel = "stable";
    const string BetaChannel = "beta";

    bool SupportsUpdates { get; }
    bool SelfUpdating { get; }
    string? ManualUpdateInstructions { get; }
    string? IssueDetails { get; }
    Task<string?> CheckForUpdates();
    Task UpdateToLatest(Action<(int? Percent, UpdateStep Step)> progressReport);
}

public enum UpdateStep {
    Fetch,
    Download,
    Install,
    AbortNotWritable = 90,
    UnableToRestart,
}
