/*
 * Uplink connection states, running from disabled through authentication failure to online.
 */
namespace TorvaVia.Core.Uplink;

public enum ConnectionState {
    Disabled,
    Offline,
    Connecting,
    AuthenticationFailed,
    Online,
}
