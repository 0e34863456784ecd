/*
 * Background service that polls the updater every 30 minutes, storing the latest reported version
 * and raising UpdateAvailable when one exists. ManualCheckForUpdates runs the same check on
 * demand. If the platform reports no update support, the loop never starts and manual checks do
 * nothing. A failed check is logged without ending the loop; cancellation during the wait ends it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorvaVia.Core.Update;

public class UpdateWorker(IUpdater updater, ILogger<UpdateWorker> logger) : BackgroundService, IUpdateWorker
{
    public event EventHandler<string>? UpdateAvailable;

    public string? AvailableUpdateVersion { get; private set; }

    private readonly TimeSpan _pollingInterval = TimeSpan.FromMinutes(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!updater.SupportsUpdates)
        {
            logger.LogInformation("Platform does not support updates");
            return;
        }

        logger.LogInformation("Starting periodic update check, checking every {interval}", _pollingInterval);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // A failed check is logged and the loop waits for the next one, so one outage does
                // not end the periodic checks.
                try
                {
                    await CheckForUpdates();
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Failed to run update check in background");
                }

                try
                {
                    await Task.Delay(_pollingInterval, stoppingToken);
                }
                catch (TaskCanceledException)
                {
                    logger.LogInformation("Exiting periodic update check - polling delay cancelled");
                    return;
                }
            }

            logger.LogInformation("Exiting periodic update check");
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to run update check in background");
        }
    }

    public async Task ManualCheckForUpdates()
    {
        if (!updater.SupportsUpdates) return;
        await CheckForUpdates();
    }

    private async Task CheckForUpdates()
    {
        var version = await updater.CheckForUpdates();
        // Assigned even when null, so a later check that finds nothing clears a previously
        // reported version.
        AvailableUpdateVersion = version;
        if (version != null)
        {
            // Fires on every check that finds a version, not only when it changes, so subscribers
            // can see the same version every 30 minutes.
            UpdateAvailable?.Invoke(this, version);
            logger.LogInformation("Update available: {NewVersion}", version);
        }
        else
        {
            logger.LogInformation("No update available.");
        }
    }
}
