using TorvaVia.Core.Update;

namespace TorvaVia.WebApi;

/// <summary>
/// Background runner for the software self-update, decoupled from the HTTP request
/// lifecycle so a client can drop the connection (e.g. on a browser restart) while the
/// update keeps going. This long-running task is never waited on by a request.
/// </summary>
internal class UiUpdateRunner(IUpdater updater, IUpdateWorker updateWorker, UiLiveHub hub,
    ILogger<UiUpdateRunner> log)
{
    private readonly object _lock = new();
    private bool _running;
    private UpdateStep? _step;
    private int? _progress;

    /// <summary>
    /// Takes the same lock as the progress callback, so the returned step and percentage always
    /// belong to one report, never a step from one and a percentage from the next.
    /// </summary>
    public UpdateDto State()
    {
        lock (_lock)
        {
            return new UpdateDto(updateWorker.AvailableUpdateVersion, updater.SupportsUpdates,
                updater.SelfUpdating,
                string.IsNullOrEmpty(updater.ManualUpdateInstructions) ? null : updater.ManualUpdateInstructions,
                _running, _step.HasValue ? StepName(_step.Value) : null, _progress,
                string.IsNullOrEmpty(updater.IssueDetails) ? null : updater.IssueDetails);
        }
    }

    /// <summary>
    /// Starts the software update in the background. Returns false when one is already
    /// running. Progress and the outcome are broadcast to the UI.
    /// </summary>
    public bool Start()
    {
        lock (_lock)
        {
            // Check and set happen under one lock, so two concurrent Start calls can never both
            // launch an update.
            if (_running) return false;
            _running = true;
            // Clears the previous run's step and progress so the UI does not show stale values
            // before the first report arrives.
            _step = null;
            _progress = null;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await updater.UpdateToLatest(report =>
                {
                    lock (_lock)
                    {
                        _step = report.Step;
                        _progress = report.Percent;
                    }

                    // Publishes outside the lock; State takes the lock itself.
                    hub.Publish(UiApiTopics.Update, State());
                });
            }
            catch (Exception e)
            {
                log.LogError(e, "Update failed");
            }
            finally
            {
                // Runs on success and on failure alike, so a failed update still frees the runner
                // for another Start.
                lock (_lock) { _running = false; }
                hub.Publish(UiApiTopics.Update, State());
            }
        });
        return true;
    }

    private static string StepName(UpdateStep step) => step switch
    {
        UpdateStep.Fetch => "fetch",
        UpdateStep.Download => "download",
        UpdateStep.Install => "install",
        UpdateStep.AbortNotWritable => "abortNotWritable",
        UpdateStep.UnableToRestart => "unableToRestart",
        _ => step.ToString(),
    };
}
