/*
 * Immutable records hold a sensor's system information, level calibration and runtime state. Each
 * record's constructor fills readonly fields, and init-only properties expose those fields, so
 * with-expressions can still replace single values. SysInfo extends SysInfoWritable. Both
 * GetDataToSign methods write their fields in a fixed order as NUL-padded ASCII strings followed
 * by a three-byte date, and return the resulting bytes.
 */
using System.Text;

namespace DrabeLix.SensorInterface
{
    /// <summary>
    /// Adds firmware version, protocol version and MCU UID to the base fields. These three never
    /// reach GetDataToSign, because that method reads only the base record's properties.
    /// </summary>
    public record SysInfo : SysInfoWritable
    {
        private readonly string firmwareVersion;
        private readonly ProtocolVersions protocolVersion;
        private readonly string mcuUid;

        public SysInfo(string SerialNumber, string HardwareRevision, int InputConfiguration, DateOnly QCDate, string FirmwareVersion, ProtocolVersions ProtocolVersion, string McuUid)
            : base(SerialNumber, HardwareRevision, InputConfiguration, QCDate)
        {
            firmwareVersion = FirmwareVersion;
            protocolVersion = ProtocolVersion;
            mcuUid = McuUid;
        }

        public string FirmwareVersion { get => firmwareVersion; init => firmwareVersion = value; }
        public ProtocolVersions ProtocolVersion { get => protocolVersion; init => protocolVersion = value; }
        public string McuUid { get => mcuUid; init => mcuUid = value; }
    }


    public record SysInfoWritable
    {
        private readonly string serialNumber;
        private readonly string hardwareRevision;
        private readonly int inputConfiguration;
        private readonly DateOnly qCDate;

        public SysInfoWritable(string SerialNumber, string HardwareRevision, int InputConfiguration, DateOnly QCDate)
        {
            serialNumber = SerialNumber;
            hardwareRevision = HardwareRevision;
            inputConfiguration = InputConfiguration;
            qCDate = QCDate;
        }

        public string SerialNumber { get => serialNumber; init => serialNumber = value; }
        public string HardwareRevision { get => hardwareRevision; init => hardwareRevision = value; }
        public int InputConfiguration { get => inputConfiguration; init => inputConfiguration = value; }
        public DateOnly QCDate { get => qCDate; init => qCDate = value; }

        /// <summary>
        /// Serial number and hardware revision are each padded with NUL to 10 characters, followed
        /// by one input-configuration byte and three date bytes. With both strings at most 10
        /// characters long the result is 24 bytes. PadRight never truncates, so a longer string is
        /// written in full and shifts every later field.
        /// </summary>
        internal byte[] GetDataToSign()
        {
            using var ms = new MemoryStream();
            // Encoding.ASCII writes one byte per character and turns any non-ASCII character into
            // '?', so the padded character count equals the byte count.
            ms.Write(Encoding.ASCII.GetBytes(SerialNumber.PadRight(10, '\0')));
            ms.Write(Encoding.ASCII.GetBytes(HardwareRevision.PadRight(10, '\0')));
            // The cast keeps only the low 8 bits in an unchecked context, so an InputConfiguration
            // of 257 is written as 1.
            ms.WriteByte((byte)InputConfiguration);
            // The year is stored as an offset from 2000, so 2024-05-17 becomes 24, 5, 17. Years
            // below 2000 or above 2255 wrap when cast to byte.
            ms.Write([(byte)(QCDate.Year - 2000), (byte)QCDate.Month, (byte)QCDate.Day]);
            // The spread copies the stream's contents into a new array before the stream is
            // disposed.
            return [.. ms.ToArray()];
        }
    }

    public record LevelCalibration
    {
        private readonly decimal gain;
        private readonly string capsuleType;
        private readonly string capsuleSerialNumber;
        private readonly string calibratedFor;
        private readonly DateOnly calibrationDate;


        public LevelCalibration(decimal Gain, string CapsuleType, string CapsuleSerialNumber, string CalibratedFor, DateOnly CalibrationDate)
        {
            gain = Gain;
            capsuleType = CapsuleType;
            capsuleSerialNumber = CapsuleSerialNumber;
            calibratedFor = CalibratedFor;
            calibrationDate = CalibrationDate;
        }

        public decimal Gain { get => gain; init => gain = value; }
        public string CapsuleType { get => capsuleType; init => capsuleType = value; }
        public string CapsuleSerialNumber { get => capsuleSerialNumber; init => capsuleSerialNumber = value; }
        public string CalibratedFor { get => calibratedFor; init => calibratedFor = value; }
        public DateOnly CalibrationDate { get => calibrationDate; init => calibrationDate = value; }

        /// <summary>
        /// Uses the same scheme as the system-info buffer, with widths of 61, 61 and 121 for
        /// capsule type, capsule serial number and CalibratedFor, which gives 246 bytes when no
        /// string is longer. Gain is not written, so changing it leaves these bytes unchanged.
        /// </summary>
        internal byte[] GetDataToSign()
        {
            using var ms = new MemoryStream();
            ms.Write(Encoding.ASCII.GetBytes(CapsuleType.PadRight(61, '\0')));
            ms.Write(Encoding.ASCII.GetBytes(CapsuleSerialNumber.PadRight(61, '\0')));
            ms.Write(Encoding.ASCII.GetBytes(CalibratedFor.PadRight(121, '\0')));
            ms.Write([(byte)(CalibrationDate.Year - 2000), (byte)CalibrationDate.Month, (byte)CalibrationDate.Day]);
            return [.. ms.ToArray()];
        }
    }


    /// <summary>
    /// Holds a runtime snapshot with no byte serialisation. As a record it compares by value across
    /// all six fields.
    /// </summary>
    public record SensorState
    {
        private readonly TimeSpan operatingTime;
        private readonly int clockSyncCycles;
        private readonly float vccSensor;
        private readonly float vccSensorMin;
        private readonly int mcuTemperature;
        private readonly int mcuTemperatureMax;

        public SensorState(TimeSpan OperatingTime, int ClockSyncCycles, float VccSensor, float VccSensorMin, int McuTemperature, int McuTemperatureMax)
        {
            operatingTime = OperatingTime;
            clockSyncCycles = ClockSyncCycles;
            vccSensor = VccSensor;
            vccSensorMin = VccSensorMin;
            mcuTemperature = McuTemperature;
            mcuTemperatureMax = McuTemperatureMax;
        }

        public TimeSpan OperatingTime { get => operatingTime; init => operatingTime = value; }
        public int ClockSyncCycles { get => clockSyncCycles; init => clockSyncCycles = value; }
        public float VccSensor { get => vccSensor; init => vccSensor = value; }
        public float VccSensorMin { get => vccSensorMin; init => vccSensorMin = value; }
        public int McuTemperature { get => mcuTemperature; init => mcuTemperature = value; }
        public int McuTemperatureMax { get => mcuTemperatureMax; init => mcuTemperatureMax = value; }
    }
}
