/*
 * Immutable records holding wired and wireless link state and addressing.
 */
namespace DrabeLix.LevelerInterface;

public record EthernetStatus(
    NetworkLinkState State,
    bool Dhcp,
    string? Ip,
    string? Netmask,
    string? Gateway,
    string? Dns);

/// <summary>
/// Wi-Fi adds SSID, RSSI, channel and last error fields.
/// </summary>
public record WifiStatus(
    NetworkLinkState State,
    bool Dhcp,
    string? Ip,
    string? Netmask,
    string? Gateway,
    string? Dns,
    string? Ssid,
    int? Rssi,
    int? Channel,
    string? LastError);
