/*
 * Simulates an updater without fetching or installing anything. It always reports version 42.42.42
 * as available and reports progress through fetch, download and install phases with fixed delays.
 */
namespace TorvaVia.Core.Update;

public class DummyUpdater : IUpdater
{
    public bool SupportsUpdates => true; // to test updater-related GUI changes
    public bool SelfUpdating => true;
    public string ManualUpdateInstructions => string.Empty;
    public string IssueDetails => string.Empty;

    public async Task<string?> CheckForUpdates()
    {
        return await Task.FromResult("42.42.42");
    }

    public async Task UpdateToLatest(Action<(int? Percent, UpdateStep Step)> progress)
    {
        // Per-step delays of 10, 50 and 30 ms make the download phase the slowest of the three.
        for (var i = 0; i < 100; i++)
        {
            await Task.Delay(10);
            progress((++i, UpdateStep.Fetch));
        }

        for (var i = 0; i < 100; i++)
        {
            await Task.Delay(50);
            progress((++i, UpdateStep.Download));
        }

        for (var i = 0; i < 100; i++)
        {
            await Task.Delay(30);
            progress((++i, UpdateStep.Install));
        }
    }
}
