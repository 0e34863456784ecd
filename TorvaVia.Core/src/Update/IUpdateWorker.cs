/*
 * Hosted-service contract that exposes any available update version and supports manual checks.
 */
using Microsoft.Extensions.Hosting;

namespace TorvaVia.Core.Update;

public interface IUpdateWorker : IHostedService {
    event EventHandler<string?> UpdateAvailable;
    string? AvailableUpdateVersion { get; }
    Task ManualCheckForUpdates();
}
