/*
 * Finds sensors and raises events when they are plugged in or out. It opens connections from a
 * discovered entry, a serial number or a port name.
 */
namespace DrabeLix.SensorInterface;

public interface ISensorDiscovery : IDisposable
{
  event EventHandler<DiscoveredSensor> SensorConnected;

  event EventHandler<DiscoveredSensor> SensorDisconnected;

  Task InitializeUSBSupport();

  IEnumerable<DiscoveredSensor> DiscoveredSensors { get; }

  ISensorConnection Connect(DiscoveredSensor sensor);

  ISensorConnection ConnectUsingSerialNumber(string serialNumber);
  ISensorConnection ConnectUsingPort(string serialPort);
}
