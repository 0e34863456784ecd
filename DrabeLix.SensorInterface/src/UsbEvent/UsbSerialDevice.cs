/*
 * Describes a USB serial device by product name, serial number, port and vendor and product IDs.
 * Identity rests only on the serial port path, so two instances with the same port are equal and
 * hash alike whatever their other fields hold.
 */
namespace DrabeLix.SensorInterface.UsbEvent;

using System;

internal class UsbSerialDevice : IEquatable<UsbSerialDevice>
{
    public string ProductName { get; internal set; } = string.Empty;

    public string SerialNumber { get; internal set; } = string.Empty;

    public string SerialPort { get; internal set; } = string.Empty;

    public ushort ProductID { get; internal set; }

    public ushort VendorID { get; internal set; }

    /// <summary>
    /// VendorID 4660 and ProductID 1 format as "1234:0001", each padded to four uppercase hex
    /// digits.
    /// </summary>
    public override string ToString() => $"{VendorID:X4}:{ProductID:X4} - {ProductName} ({SerialNumber})";

    public bool Equals(UsbSerialDevice? other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return SerialPort == other.SerialPort;
    }

    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((UsbSerialDevice)obj);
    }

    /// <summary>
    /// Hashes only SerialPort to stay consistent with Equals, so lists and hash sets treat devices
    /// sharing a port as duplicates.
    /// </summary>
    public override int GetHashCode() => SerialPort.GetHashCode();
}
