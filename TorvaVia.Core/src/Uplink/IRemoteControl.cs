/*
 * Remote-control activity flag, plus events for its changes and for executed commands.
 */
namespace TorvaVia.Core.Uplink;

public interface IRemoteControl {
    bool Active { get; }
    event EventHandler ActiveChanged;
    event EventHandler<RemoteCommandExecuted> CommandExecuted;
}
