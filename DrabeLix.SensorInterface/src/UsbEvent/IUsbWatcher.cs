/*
 * Tracks plugged-in sensor USB serial devices and raises an event whenever one is added or
 * removed.
 */
namespace DrabeLix.SensorInterface.UsbEvent;

internal interface IUsbWatcher : IDisposable
{
  Task Startup();

  IEnumerable<UsbSerialDevice> SensorUsbDevices { get; }

  event EventHandler<UsbSerialDevice> UsbDeviceAdded;
  event EventHandler<UsbSerialDevice> UsbDeviceRemoved;
}
