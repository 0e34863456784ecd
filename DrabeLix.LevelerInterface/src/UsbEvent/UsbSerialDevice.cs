/*
 * Describes a USB serial device by name, serial number, port and vendor and product IDs. Equality
 * and hashing use SerialPort alone. Two instances on one port are therefore equal even when other
 * fields differ, which is what lets the list Contains check skip duplicates.
 */
namespace DrabeLix.LevelerInterface.UsbEvent
{
    class UsbSerialDevice : IEquatable<UsbSerialDevice>
    {
        public string ProductName { get; internal set; } = string.Empty;
        public string SerialNumber { get; internal set; } = string.Empty;
        public string SerialPort { get; internal set; } = string.Empty;

        public ushort ProductID { get; internal set; }

        public ushort VendorID { get; internal set; }

        public override string ToString()
        {
            // For example, VendorID 0x1234 and ProductID 0xAB print as 1234:00AB, with four
            // uppercase hex digits each.
            return $"{VendorID:X4}:{ProductID:X4} - {ProductName} ({SerialNumber})";
        }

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
                return true;
            // The exact type check means an instance of a derived type never compares equal
            // through this overload.
            if (obj.GetType() != GetType())
                return false;
            return Equals((UsbSerialDevice)obj);
        }

        public override int GetHashCode()
        {
            return SerialPort.GetHashCode();
        }
    }
}
