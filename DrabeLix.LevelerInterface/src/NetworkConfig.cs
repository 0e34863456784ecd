namespace DrabeLix.LevelerInterface;

/// <summary>Ethernet — DHCP toggle + static fields.</summary>
public record EthernetConfig(bool Dhcp, string Ip, string Netmask, string Gateway, string Dns);

/// <summary>WiFi — enable + credentials + static fields.</summary>
public record WifiConfig(bool Enabled, string Ssid, string Password, bool Dhcp,
    string Ip, string Netmask, string Gateway, string Dns);
