/*
 * Translates leveler and sensor library types into web API DTO records and converts filter modes
 * to and from short strings; every method is stateless, so calls can run in any order.
 */
namespace TorvaVia.WebApi;

using DrabeLix.LevelerInterface;
using DrabeLix.SensorInterface;

internal static class UiApiDeviceMapping
{
    /// <summary>
    /// Only ON_V1_OEM and ON_V2_W1 get their own strings; OFF and any other value fall back to
    /// "off".
    /// </summary>
    public static string ToApiString(this WPFilterModes mode) => mode switch
    {
        WPFilterModes.ON_V1_OEM => "v1Oem",
        WPFilterModes.ON_V2_W1 => "v2W1",
        _ => "off"
    };

    /// <summary>
    /// Matches ToApiString's three strings exactly and case-sensitively; anything else, such as
    /// "Off", returns null.
    /// </summary>
    public static WPFilterModes? ParseWeatherProtectionMode(string mode) => mode switch
    {
        "off" => WPFilterModes.OFF,
        "v1Oem" => WPFilterModes.ON_V1_OEM,
        "v2W1" => WPFilterModes.ON_V2_W1,
        _ => null
    };

    /// <summary>
    /// The int cast cuts operating time to whole seconds, so 90.7 s becomes 90.
    /// </summary>
    public static SensorStateDto ToDto(this SensorState s) => new(
        s.VccSensor, s.VccSensorMin, s.McuTemperature, s.McuTemperatureMax,
        (int)s.OperatingTime.TotalSeconds);

    public static LevelerDeviceDetailsDto ToDetailsDto(this TorvaVia.Core.LevelerDevice.LevelerDeviceInfo l) => new(
        l.Name, l.SerialNumber, l.Type, l.FirmwareVersion, l.WifiMac, l.EthernetMac);

    public static EthernetConfigDto ToDto(this DrabeLix.LevelerInterface.EthernetConfig c) => new(
        c.Dhcp, c.Ip, c.Netmask, c.Gateway, c.Dns);

    public static WifiConfigDto ToDto(this DrabeLix.LevelerInterface.WifiConfig c) => new(
        c.Enabled, c.Ssid, c.Password, c.Dhcp, c.Ip, c.Netmask, c.Gateway, c.Dns);

    /// <summary>
    /// An empty certificate hash is passed on as null, the same as a missing one.
    /// </summary>
    public static NetworkApiConfigDto ToDto(this TorvaVia.Core.LevelerDevice.LevelerNetworkApiConfig c) => new(
        c.Hostname.Configured, c.Hostname.Effective, c.ApiKey, c.AdminPasswordSet,
        c.Tls.Configured, c.Tls.CustomCertificateAvailable,
        string.IsNullOrEmpty(c.Tls.CertificateSha256) ? null : c.Tls.CertificateSha256);

    public static NetworkStatusDto ToDto(this EthernetStatus s) => new(
        s.State, s.Dhcp, s.Ip, s.Netmask, s.Gateway, s.Dns);

    /// <summary>
    /// An empty LastError becomes null, so "no error" always shows up as null.
    /// </summary>
    public static NetworkStatusDto ToDto(this WifiStatus s) => new(
        s.State, s.Dhcp, s.Ip, s.Netmask, s.Gateway, s.Dns, s.Ssid, s.Rssi, s.Channel,
        string.IsNullOrEmpty(s.LastError) ? null : s.LastError);
}
