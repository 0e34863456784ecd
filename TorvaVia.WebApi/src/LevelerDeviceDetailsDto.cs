    /*
     * Carries a device's name, serial number, type, firmware version and MAC addresses as strings.
     */
    namespace TorvaVia.WebApi;
    /// <summary>
    /// As a positional record, two instances are equal when all six strings match.
    /// </summary>
    public record LevelerDeviceDetailsDto(
    string Name, 
    string SerialNumber, 
    string Type, 
    string FirmwareVersion,
    string WifiMac, 
    string EthernetMac);
