/*
 * Bundles device details, network configuration and both link statuses into one record.
 */
namespace TorvaVia.WebApi;

public record LevelerDeviceConfigDto(
    LevelerDeviceDetailsDto Device,
    EthernetConfigDto Ethernet,
    WifiConfigDto Wifi,
    NetworkApiConfigDto NetworkApi,
    NetworkStatusDto EthernetStatus,
    NetworkStatusDto WifiStatus);
