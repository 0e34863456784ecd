/*
 * Loads persisted telemetry state synchronously and saves it asynchronously.
 */
namespace TorvaVia.Core.Telemetry;

public interface ITelemetryStateStore {
    PersistedTelemetryState LoadState();
    Task SaveState(PersistedTelemetryState state);
}
