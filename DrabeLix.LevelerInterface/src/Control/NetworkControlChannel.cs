using DrabeLix.LevelerInterface.Network;

namespace DrabeLix.LevelerInterface.Control;

/// <summary>
/// Control channel over the leveler's HTTP service.
/// </summary>
public sealed class NetworkControlChannel : ILevelerControlChannel
{
    /// <summary>How often the status is refetched before a command.</summary>
    private static readonly TimeSpan StatusRefreshInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// MinValue makes the first non-empty command always refetch the status, however recently the
    /// channel was created.
    /// </summary>
    private DateTimeOffset _statusRefreshed = DateTimeOffset.MinValue;

    public LevelerHttpClient Client { get; }

    public LevelerChannelKind Kind => LevelerChannelKind.Network;

    public string Description => Client.Endpoint.BaseUri.GetLeftPart(UriPartial.Authority);

    public NetworkControlChannel(LevelerHttpClient client) => Client = client;

    public async Task<LevelerExchangeResult> Exchange(LevelerCommand command, CancellationToken cancellationToken = default)
    {
        if (command.IsEmpty)
        {
            // A status-only read reports Accepted as false, since nothing was applied, and still
            // counts as a refresh.
            var status = await Client.GetStatus(cancellationToken);
            _statusRefreshed = DateTimeOffset.Now;
            return new(false, status.Leveling.Source, status.Leveling.Client, status.Levels);
        }

        // Refetch the status when it is due; a failed read does not stop the command.
        if (DateTimeOffset.Now - _statusRefreshed > StatusRefreshInterval)
        {
            // Stamped before the fetch so a failing read is retried only once per interval, not on
            // every command.
            _statusRefreshed = DateTimeOffset.Now;
            try
            {
                await Client.GetStatus(cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Tolerated: a transient read failure shouldn't stop a level change from going through.
            }
        }

        // Runs whether the refresh succeeded, failed or was skipped; only cancellation stops it.
        var result = await Client.Level(command.GainReduction, command.Bypass, command.TorvaViaState, cancellationToken);

        return new(result.Accepted, result.Leveling.Source, result.Leveling.Client, result.Levels);
    }

    public Task<LevelReading> ReadLevels(CancellationToken cancellationToken = default) => Client.GetLevels(cancellationToken);

    public Task Release(CancellationToken cancellationToken = default) => Client.Release(cancellationToken);

    public ValueTask DisposeAsync()
    {
        Client.Dispose();
        return ValueTask.CompletedTask;
    }
}
