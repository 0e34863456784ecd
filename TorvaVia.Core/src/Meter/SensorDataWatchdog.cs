/*
 * Background timer that warns when too long passes between Reset calls. Once a second it checks
 * the time since the last Reset, logs a warning above 5 seconds and, above 20 seconds, also raises
 * DelayDetected.
 */
namespace TorvaVia.Core.Meter;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

internal class SensorDataWatchdog : BackgroundService, ISensorDataWatchdog
{
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly ILogger<SensorDataWatchdog> _logger;

    public event EventHandler? DelayDetected;
    private static readonly TimeSpan _maxLiveValueDelay = TimeSpan.FromSeconds(20);

    public SensorDataWatchdog(ILogger<SensorDataWatchdog> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Restarted when the service starts, so time before that does not count.
        _stopwatch.Restart();
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            var elapsed = _stopwatch.Elapsed;
            // DelayDetected fires on every one-second check until Reset is called, for example at
            // 21 s and again at 22 s. An elapsed time of 12 s logs only the critical-region
            // warning.
            if (elapsed > _maxLiveValueDelay)
            {
                _logger.LogWarning("Watchdog delay detected! Last live value {LastLiveValueDelay} ago (Threshold: {TimeoutDelay})", elapsed, _maxLiveValueDelay);
                DelayDetected?.Invoke(this, EventArgs.Empty);
            }
            else if (elapsed > TimeSpan.FromSeconds(5))
            {
                _logger.LogWarning("Watchdog in critical region! Elapsed: {Elapsed}", elapsed);
            }
        }
    }

    public void Reset()
    {
        var before = _stopwatch.Elapsed;
        _stopwatch.Restart();

        _logger.LogTrace("Watchdog reset. Elapsed before reset: {Elapsed}", before);
    }
}
