/*
 * Immutable snapshot of an identified leveler, combining discovery data with device-reported
 * details.
 */
namespace TorvaVia.Core.LevelerDevice;

public record LevelerDeviceInfo(string Name, string SerialNumber, string Type, string FirmwareVersion, string WifiMac, string EthernetMac);
