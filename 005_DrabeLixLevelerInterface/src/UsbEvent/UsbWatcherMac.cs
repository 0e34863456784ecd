using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace DrabeLix.LevelerInterface.UsbEvent
{
    /// <summary>
    /// macOS watcher in its plainest form: the leveler's USB CDC port shows up as
    /// /dev/cu.usbmodem*; the ports are polled and each one found is listed as a leveler.
    /// </summary>
    [SupportedOSPlatform("macos")]
    class UsbWatcherMac : IUsbWatcher
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

        private readonly ILogger<UsbWatcherMac> _log;
        private readonly CancellationTokenSource _cts = new();
        private List<UsbSerialDevice> _levelerUsbDevices = new();

        public event EventHandler<UsbSerialDevice>? UsbDeviceAdded;
        public event EventHandler<UsbSerialDevice>? UsbDeviceRemoved;

        public IEnumerable<UsbSerialDevice> LevelerUsbDevices => _levelerUsbDevices;

        public UsbWatcherMac(ILogger<UsbWatcherMac> log)
        {
            _log = log;
        }

        public Task Startup()
        {
            // The first scan is silent, later changes raise the events.
            _levelerUsbDevices = Scan();
            _ = Task.Run(async () =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(PollInterval, _cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    var now = Scan();
                    var old = _levelerUsbDevices;
                    _levelerUsbDevices = now;
                    foreach (var d in now.Except(old))
                        UsbDeviceAdded?.Invoke(this, d);
                    foreach (var d in old.Except(now))
                        UsbDeviceRemoved?.Invoke(this, d);
                }
            });
            _log.LogInformation("macOS USB serial port watcher started.");
            return Task.CompletedTask;
        }

        private static List<UsbSerialDevice> Scan()
            => Directory.GetFiles("/dev", "cu.usbmodem*")
                .Select(port => new UsbSerialDevice
                {
                    ProductName = "Leveler",
                    // The port name carries the device's USB serial number after "usbmodem".
                    SerialNumber = Path.GetFileName(port)["cu.usbmodem".Length..],
                    SerialPort = port,
                    VendorID = LevelerConstants.LevelerVid,
                    ProductID = LevelerConstants.LevelerPid,
                })
                .ToList();

        public void Dispose()
        {
            _cts.Cancel();
        }
    }
}
