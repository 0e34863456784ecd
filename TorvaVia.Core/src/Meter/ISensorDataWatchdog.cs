/*
 * Hosted-service contract that raises DelayDetected and that callers can reset.
 */
using Microsoft.Extensions.Hosting;

namespace TorvaVia.Core.Meter;

internal interface ISensorDataWatchdog : IHostedService {
    void Reset();

    event EventHandler DelayDetected;
}
