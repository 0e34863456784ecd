using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DrabeLix.LevelerInterface.Control;

/// <summary>
/// Control channel driving the leveler directly over USB: the host sets the bypass and gain, and watches the
/// streamed level ticks.
/// </summary>
public sealed class UsbControlChannel : ILevelerControlChannel
{
    /// <summary>How long a level read waits for the first streamed tick before giving up.</summary>
    private static readonly TimeSpan FirstReadingTimeout = TimeSpan.FromSeconds(3);

    private readonly ILevelerConnection _connection;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Completed by the first streamed tick.</summary>
    private readonly TaskCompletionSource _firstReading = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly Task _reader;
    /// <summary>
    /// Written by the reader task and read by callers on other threads, so volatile keeps reads
    /// current.
    /// </summary>
    private volatile LevelReading? _latest;

    public LevelerChannelKind Kind => LevelerChannelKind.Usb;

    public string Description => $"USB {_connection.Port}";

    public UsbControlChannel(ILevelerConnection connection, ILogger? log = null)
    {
        _connection = connection;
        _log = log ?? NullLogger.Instance;
        // The stream starts at construction, so ticks usually arrive before the first ReadLevels
        // call.
        _reader = Task.Run(ReadTicks);
    }

    private async Task ReadTicks()
    {
        // Reopen the stream whenever it ends or fails without being cancelled.
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                await foreach (var tick in _connection.GetLevelData(_cts.Token))
                {
                    _latest = tick;
                    // Every tick calls this; TrySetResult completes the task only the first time
                    // and ignores later calls.
                    _firstReading.TrySetResult();
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                // A disposed connection ends the loop for good instead of being retried.
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "USB level stream failed, restarting");

                // Back off briefly before reopening the stream.
                try
                {
                    await Task.Delay(1000, _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    public async Task<LevelReading> ReadLevels(CancellationToken cancellationToken = default)
    {
        if (_latest is null)
        {
            // Wait a bounded time for the first tick; a timeout raises.
            await _firstReading.Task.WaitAsync(FirstReadingTimeout, cancellationToken);
        }

        // After the wait succeeds, at least one tick has been stored, because _latest is set
        // before the completion.
        return _latest;
    }

    public async Task<LevelerExchangeResult> Exchange(LevelerCommand command, CancellationToken cancellationToken = default)
    {
        if (command.Bypass is { } bypass)
        {
            // Bypass is applied before gain, so a command carrying both sets bypass first.
            await _connection.SetBypass(bypass);
        }

        if (command.GainReduction is { } gain)
        {
            await _connection.SetGain(gain, command.TorvaViaState);
        }

        var levels = await ReadLevels(cancellationToken);

        // Status-only reads change nothing, so report what the wire says.
        bool controlled = command.Bypass is not null || command.GainReduction is not null;
        // After a write, USB is reported as the controller without asking the device; only
        // status-only reads query GetGain.
        var controller = controlled
            ? LevelerControlSource.Usb
            : (await _connection.GetGain()).Source;

        // Accepted is always true here, because any failed write throws instead of returning.
        return new(true, controller, controlled ? "usb" : null, levels);
    }

    public Task Release(CancellationToken cancellationToken = default) => _connection.SetGainAuto();

    public async ValueTask DisposeAsync()
    {
        // Cancel comes first so the reader loop and its back-off delay end and the await below can
        // finish.
        _cts.Cancel();
        try
        {
            await _reader;
        }
        catch
        {
            // The reader's own error handling covers device faults; disposal only needs it to have stopped.
        }

        // Disposed only after the reader has stopped, since the loop reads this token until it
        // exits.
        _cts.Dispose();
    }
}
