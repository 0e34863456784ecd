/*
 * Shared link status shape; the Wi-Fi-only fields default to null, so Ethernet status can leave
 * them out.
 */
using DrabeLix.LevelerInterface;

namespace TorvaVia.WebApi;

public record NetworkStatusDto(
    NetworkLinkState State,
    bool Dhcp,
    string? Ip,
    string? Netmask,
    string? Gateway,
    string? Dns,
    string? Ssid = null,
    int? Rssi = null,
    int? Channel = null,
    string? LastError = null);
