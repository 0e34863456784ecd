/*
 * Disposable contract with a single KeepAwake operation for preventing system sleep.
 */
namespace TorvaVia.Core.OperatingSystem;

public interface ISleepPreventer : IDisposable {
    void KeepAwake();
}
