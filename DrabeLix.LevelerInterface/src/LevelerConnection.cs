/*
 * Talks to a leveling device over a serial port using a line-based text protocol. Each request is
 * a line starting with '*' and a command name, and each reply is a line starting with '*' and the
 * same name, or with "*ERR". A dedicated background thread reads lines and routes them: replies
 * complete the single pending request, "#L" lines are copied into per-subscriber queues, and
 * "#ETHSTATE;"/"#WIFISTATE;" lines raise status events. Requests are serialized by a one-slot
 * semaphore, and the read thread matches each reply against two shared fields: the pending command
 * name and its completion source. The typed getters and setters build request strings, call
 * SendRequest, and parse semicolon-separated fields, wrapping parse failures in
 * MalformedResponseException.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace DrabeLix.LevelerInterface
{
    /// <summary>
    /// Public async methods may be called concurrently. Each waits up to CommSlotTimeoutMs for the
    /// single comm slot, then holds it until its reply, timeout or cancellation, so a slow command
    /// delays every other caller.
    /// </summary>
    internal class LevelerConnection : ILevelerConnection
    {
        /// <summary>
        /// Used for TLS mode changes, certificate regeneration, the END step of a custom upload,
        /// and CLEAR.
        /// </summary>
        private const int CertificateRequestTimeoutMs = 10_000; // Generation blocks for multiple seconds, see LevelerProtocol.md#custom-certificate-upload
        /// <summary>
        /// These are raw bytes per DATA request. After Base64 a full chunk becomes 2732 characters,
        /// because 2048 bytes make 683 groups of 4 characters.
        /// </summary>
        private const int CertificateChunkBytes = 2048; // Recommended, device limit is 4096
        /// <summary>
        /// This is the default reply timeout for SendRequest and also the serial WriteTimeout.
        /// </summary>
        private const int RequestTimeoutMs = 1000;
        private const int ConfigRequestTimeoutMs = 5000; // WiFi/hostname requests may block while connecting/changing hostname (mDNS withdraw/re-announce)
        /// <summary>
        /// Upper bound on how long a caller waits for another request to finish before failing with
        /// InvalidOperationException.
        /// </summary>
        private const int CommSlotTimeoutMs = 6000;
        /// <summary>
        /// Counts consecutive non-timeout read errors. Together with the 500 ms sleep after each
        /// error, the thread gives up after about 10 seconds of continuous failure.
        /// </summary>
        private const int StopThreadAfterReadFails = 20;

        /// <summary>
        /// Returns everything after the first ';', so "*APIKEY;ab;c" yields "ab;c" and "*APIKEY;"
        /// yields an empty string.
        /// </summary>
        public async Task<string> GetApiKey()
        {
            var response = await SendRequest("*APIKEY?");
            var start = response.IndexOf(';');
            if (start < 0)
                throw new MalformedResponseException("*APIKEY?", response);
            return response[(start + 1)..];
        }

        /// <summary>
        /// The key is placed into the line unchanged. SendRequest's TrimEnd removes any trailing
        /// whitespace from the whole line before it is written.
        /// </summary>
        public async Task SetApiKey(string apiKey)
        {
            var request = "*APIKEY!;" + apiKey;
            var response = await SendRequest(request, ConfigRequestTimeoutMs, CancellationToken.None);
            if (response != "*APIKEY;OK")
                throw new MalformedResponseException(request, response);
        }

        /// <summary>
        /// Only the two exact replies are accepted. Any other reply is reported as malformed rather
        /// than treated as false.
        /// </summary>
        public async Task<bool> GetAdminPasswordSet()
        {
            var response = await SendRequest("*ADMINPW?");
            return response switch
            {
                "*ADMINPW;SET" => true,
                "*ADMINPW;UNSET" => false,
                _ => throw new MalformedResponseException("*ADMINPW?", response)
            };
        }

        public async Task SetAdminPassword(string password)
        {
            var request = "*ADMINPW!;" + password;
            var response = await SendRequest(request, ConfigRequestTimeoutMs, CancellationToken.None);
            if (response != "*ADMINPW;OK")
                throw new MalformedResponseException(request, response);
        }

        /// <summary>
        /// The reply's fields 1 and 2 must be known TLS modes, field 3 is passed through as text,
        /// and field 4 is true only when it is exactly "1". Too few fields raise
        /// IndexOutOfRangeException and an unknown mode raises FormatException, and both are
        /// wrapped below.
        /// </summary>
        public async Task<TlsConfig> GetTlsConfig()
        {
            var response = await SendRequest("*TLS?");
            try
            {
                var fields = response.Split(';');
                return new TlsConfig(ParseTlsMode(fields[1]), ParseTlsMode(fields[2]), fields[3], fields[4] == "1");
            }
            catch (Exception e)
            {
                throw new MalformedResponseException("*TLS?", response, e);
            }
        }

        /// <summary>
        /// Uses the long certificate timeout because switching the mode may make the device
        /// generate a certificate before it replies.
        /// </summary>
        public async Task SetTlsMode(TlsMode mode)
        {
            var request = "*TLS!;" + TlsModeString(mode);
            var response = await SendRequest(request, CertificateRequestTimeoutMs, CancellationToken.None);
            if (response != "*TLS;OK")
                throw new MalformedResponseException(request, response);
        }

        /// <summary>
        /// Returns the text after "*CERT;" unparsed; it may be empty.
        /// </summary>
        public async Task<string> GetCertificateFingerprint()
        {
            var response = await SendRequest("*CERT?");
            if (!response.StartsWith("*CERT;"))
                throw new MalformedResponseException("*CERT?", response);
            return response["*CERT;".Length..];
        }

        /// <summary>
        /// Expects exactly three fields, for example "*CERT;OK;x" returns "x". A reply with an
        /// extra ';' or a non-OK status is reported as malformed.
        /// </summary>
        public async Task<string> RegenerateCertificate()
        {
            const string request = "*CERT!;REGEN";
            var response = await SendRequest(request, CertificateRequestTimeoutMs, CancellationToken.None);
            var fields = response.Split(';');
            if (fields.Length != 3 || fields[1] != "OK")
                throw new MalformedResponseException(request, response);
            return fields[2];
        }

        /// <summary>
        /// The upload runs in three stages: BEGIN announces the total byte count, then one DATA
        /// request per chunk carries its offset and Base64 payload, then END finishes it. For a
        /// 5000-byte bundle the sequence is BEGIN;5000, DATA at offsets 0, 2048 and 4096 with 2048,
        /// 2048 and 904 bytes, then END. Encoding.ASCII turns any non-ASCII character into '?'.
        /// </summary>
        public async Task<string> UploadCustomCertificate(string pemBundle, CancellationToken cancellationToken = default)
        {
            var data = Encoding.ASCII.GetBytes(pemBundle);
            // BEGIN is outside the try block, so a refused BEGIN throws without sending ABORT.
            await CertUp($"BEGIN;{data.Length}", RequestTimeoutMs, cancellationToken);
            try
            {
                for (var offset = 0; offset < data.Length; offset += CertificateChunkBytes)
                {
                    var chunk = Math.Min(CertificateChunkBytes, data.Length - offset);
                    // The offset counts raw bytes of the bundle, not Base64 characters.
                    await CertUp($"DATA;{offset};{Convert.ToBase64String(data, offset, chunk)}", RequestTimeoutMs, cancellationToken);
                }
                var response = await CertUp("END", CertificateRequestTimeoutMs, cancellationToken);
                // Returns the third field of the END reply. If that field is missing, the
                // IndexOutOfRangeException is caught below like any other failure, and it triggers
                // ABORT.
                return response.Split(';')[2];
            }
            catch
            {
                // ABORT uses CancellationToken.None so a caller who cancelled still tells the
                // device to drop the partial upload. Its own failures are swallowed so the
                // original exception is what propagates.
                try { await CertUp("ABORT", RequestTimeoutMs, CancellationToken.None); } catch { }
                throw;
            }
        }

        public async Task ClearCustomCertificate()
        {
            // CertUp checks the reply, so nothing needs to be returned here.
            await CertUp("CLEAR", CertificateRequestTimeoutMs, CancellationToken.None);
        }

        /// <summary>
        /// Accepts any reply that begins with "*CERTUP;OK" and returns it whole for the caller to
        /// split. For DATA requests the exception reports a placeholder instead of the request,
        /// which keeps the Base64 payload out of the message.
        /// </summary>
        private async Task<string> CertUp(string args, int timeoutMs, CancellationToken cancellationToken)
        {
            var request = "*CERTUP!;" + args;
            var response = await SendRequest(request, timeoutMs, cancellationToken);
            if (!response.StartsWith("*CERTUP;OK"))
                throw new MalformedResponseException(args.StartsWith("DATA;") ? "*CERTUP!;DATA;..." : request, response);
            return response;
        }

        /// <summary>
        /// Throws FormatException for an unknown mode; the public getters catch it and wrap it as a
        /// malformed response.
        /// </summary>
        internal static TlsMode ParseTlsMode(string s) => s switch
        {
            "SELF" => TlsMode.SelfSigned,
            "CUSTOM" => TlsMode.Custom,
            "OFF" => TlsMode.Off,
            _ => throw new FormatException($"Unknown TLS mode {s}")
        };

        /// <summary>
        /// Every value other than SelfSigned and Custom, including undefined enum values, is sent
        /// as "OFF".
        /// </summary>
        internal static string TlsModeString(TlsMode mode) => mode switch
        {
            TlsMode.SelfSigned => "SELF",
            TlsMode.Custom => "CUSTOM",
            _ => "OFF"
        };

        /// <summary>
        /// Field 1 equal to "dhcp" means DHCP, and any other value means static. Fields 2 to 5 go
        /// to the constructor in reply order.
        /// </summary>
        public async Task<EthernetConfig> GetNetworkConfig()
        {
            var response = await SendRequest("*NETCFG?");
            try
            {
                var fields = response.Split(';');
                return new EthernetConfig(fields[1] == "dhcp", fields[2], fields[3], fields[4], fields[5]);
            }
            catch (Exception e)
            {
                throw new MalformedResponseException("*NETCFG?", response, e);
            }
        }

        /// <summary>
        /// Builds the same field order that GetNetworkConfig parses, so a config read and written
        /// back round-trips. Null string properties become empty fields.
        /// </summary>
        public async Task SetNetworkConfig(EthernetConfig config)
        {
            var request = $"*NETCFG!;{(config.Dhcp ? "dhcp" : "static")};{config.Ip};{config.Netmask};{config.Gateway};{config.Dns}";
            var response = await SendRequest(request, ConfigRequestTimeoutMs, CancellationToken.None);
            if (response != "*NETCFG;OK")
                throw new MalformedResponseException(request, response);
        }

        /// <summary>
        /// A reply with 9 or more fields is read fully. With fewer, only the enabled flag, SSID and
        /// password are taken, DHCP is reported as on, and the four address fields are empty
        /// strings. An 8-field reply is therefore also handled as the short form.
        /// </summary>
        public async Task<WifiConfig> GetWifiConfig()
        {
            var response = await SendRequest("*WIFICFG?");
            try
            {
                var fields = response.Split(';');
                // DNS field was added later — older firmware responds with 7 fields
                var hasDns = fields.Length >= 9;
                return new WifiConfig(fields[1] == "1", fields[2], fields[3],
                    !hasDns || fields[4] == "dhcp", hasDns ? fields[5] : "", hasDns ? fields[6] : "", hasDns ? fields[7] : "", hasDns ? fields[8] : "");
            }
            catch (Exception e)
            {
                throw new MalformedResponseException("*WIFICFG?", response, e);
            }
        }

        /// <summary>
        /// Always writes the long form with all eight values, in the order GetWifiConfig reads it.
        /// </summary>
        public async Task SetWifiConfig(WifiConfig config)
        {
            var request = $"*WIFICFG!;{(config.Enabled ? "1" : "0")};{config.Ssid};{config.Password}" +
                          $";{(config.Dhcp ? "dhcp" : "static")};{config.Ip};{config.Netmask};{config.Gateway};{config.Dns}";
            var response = await SendRequest(request, ConfigRequestTimeoutMs, CancellationToken.None);
            if (response != "*WIFICFG;OK")
                throw new MalformedResponseException(request, response);
        }

        /// <summary>
        /// Both events are raised on the serial read thread, so handlers should return quickly;
        /// while a handler runs, no replies or level lines are read.
        /// </summary>
        public event EventHandler<EthernetStatus> EthernetStatusChanged;
        public event EventHandler<WifiStatus> WifiStatusChanged;

        /// <summary>
        /// Uses the same parser as the "#ETHSTATE;" lines, which works because the parser ignores
        /// field 0.
        /// </summary>
        public async Task<EthernetStatus> GetEthernetStatus()
        {
            var response = await SendRequest("*ETHSTATE?");
            try
            {
                return ParseEthernetStatus(response);
            }
            catch (Exception e)
            {
                throw new MalformedResponseException("*ETHSTATE?", response, e);
            }
        }

        /// <summary>
        /// A short reply from firmware without the trailing hostname field is rejected by
        /// ParseWifiStatus and surfaces here as a malformed response.
        /// </summary>
        public async Task<WifiStatus> GetWifiStatus()
        {
            var response = await SendRequest("*WIFISTATE?");
            try
            {
                return ParseWifiStatus(response);
            }
            catch (Exception e)
            {
                throw new MalformedResponseException("*WIFISTATE?", response, e);
            }
        }

        /// <summary>
        /// Runs on the read thread. Exceptions are contained here because anything escaping to Read
        /// would be counted as a serial read failure and would mark the connection unhealthy.
        /// </summary>
        private void AutonomousNetworkStatusReceived(string line)
        {
            EthernetStatus ethernet = null;
            WifiStatus wifi = null;
            try
            {
                // ProcessLine only calls this for the two status prefixes, so anything that is not
                // an Ethernet line is treated as a Wi-Fi line.
                if (line.StartsWith("#ETHSTATE;"))
                    ethernet = ParseEthernetStatus(line);
                else
                    wifi = ParseWifiStatus(line);
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or OverflowException)
            {
                // These are the exception types the parsers raise for bad or missing fields; the
                // line is dropped and no event is raised.
                _log.LogWarning(e, "Unable to parse network status line: {line}", line);
                return;
            }

            try
            {
                // Exactly one of the two parsed values is set at this point, which selects the
                // event.
                if (ethernet != null)
                    EthernetStatusChanged?.Invoke(this, ethernet);
                else
                    WifiStatusChanged?.Invoke(this, wifi);
            }
            catch (Exception e)
            {
                // A throwing subscriber is logged so it neither stops the read thread nor counts
                // as a port failure.
                _log.LogWarning(e, "Network status handler failed");
            }
        }

        /// <summary>
        /// Needs at least 7 fields, and field 1 is read as a link state. Field 0 can be either the
        /// reply or the autonomous prefix.
        /// </summary>
        private static EthernetStatus ParseEthernetStatus(string line)
        {
            var fields = line.Split(';');
            return new EthernetStatus(ParseLinkState(fields[1]), fields[2] == "dhcp", fields[3], fields[4], fields[5], fields[6]);
        }

        /// <summary>
        /// The fields from index 7 up to three before the end are joined back with ';', so a value
        /// there containing ';' survives. The last three fields are always the two optional
        /// integers and the final text field. With 11 fields, end is 10, so index 7 alone is the
        /// joined value, 8 and 9 are the integers and 10 is last. With 12 fields, indexes 7 and 8
        /// are rejoined as "a;b".
        /// </summary>
        private static WifiStatus ParseWifiStatus(string line)
        {
            var fields = line.Split(';');
            // Older firmware (before the device exposed its own hostname) reports 10 fields without the trailing HOSTNAME
            if (fields.Length < 11)
                throw new FormatException($"Expected 11 fields, got {fields.Length}");
            var end = fields.Length - 1;
            return new WifiStatus(ParseLinkState(fields[1]), fields[2] == "dhcp", fields[3], fields[4], fields[5], fields[6],
                string.Join(';', fields[7..(end - 2)]), ParseOptionalInt(fields[end - 2]), ParseOptionalInt(fields[end - 1]), fields[end]);
        }

        /// <summary>
        /// An unrecognized state maps to Unknown instead of throwing, so new device states do not
        /// break parsing.
        /// </summary>
        internal static NetworkLinkState ParseLinkState(string s) => s switch
        {
            "DISABLED" => NetworkLinkState.Disabled,
            "DOWN" => NetworkLinkState.Down,
            "CONNECTING" => NetworkLinkState.Connecting,
            "LINK" => NetworkLinkState.Link,
            "CONNECTED" => NetworkLinkState.Connected,
            "ERROR" => NetworkLinkState.Error,
            _ => NetworkLinkState.Unknown
        };

        /// <summary>
        /// An empty field means no value. Otherwise int.Parse accepts an optional sign, so "-42"
        /// becomes -42, while text raises FormatException and out-of-range digits raise
        /// OverflowException.
        /// </summary>
        private static int? ParseOptionalInt(string s) => s.Length == 0 ? null : int.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Fields 1 and 2 go to the constructor in reply order.
        /// </summary>
        public async Task<HostnameConfig> GetHostname()
        {
            var response = await SendRequest("*HOSTNAME?");
            try
            {
                var fields = response.Split(';');
                return new HostnameConfig(fields[1], fields[2]);
            }
            catch (Exception e)
            {
                throw new MalformedResponseException("*HOSTNAME?", response, e);
            }
        }

        /// <summary>
        /// Uses the config timeout because the device may block while it changes its hostname.
        /// </summary>
        public async Task SetHostname(string hostname)
        {
            var request = "*HOSTNAME!;" + hostname;
            var response = await SendRequest(request, ConfigRequestTimeoutMs, CancellationToken.None);
            if (response != "*HOSTNAME;OK")
                throw new MalformedResponseException(request, response);
        }

        /// <summary>
        /// The serial port name passed to the constructor, kept for callers.
        /// </summary>
        public string Port { get; }
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Becomes false after any non-timeout read error and true again as soon as a line is read.
        /// </summary>
        public bool UnderlyingPortIsOpen => _port != null && _port.IsOpen && _connectionHealthy;

        private readonly SerialPort _port;
        private readonly ILogger<LevelerConnection> _log;

        /// <summary>
        /// One slot only: at most one request is written and awaited at a time, which is what lets
        /// replies be matched by command name alone.
        /// </summary>
        private readonly SemaphoreSlim _pendingRequestSema = new(1, 1);
        private readonly Thread _readThread;
        /// <summary>
        /// Set by SendRequest while it holds the slot and null otherwise. The read thread completes
        /// it and Dispose or a stopping read thread fails it.
        /// </summary>
        private volatile TaskCompletionSource<string> _pendingRequestTcs;
        /// <summary>
        /// Holds the name of the awaited command, such as "GAIN", which ProcessLine uses to tell
        /// the awaited reply from stale ones.
        /// </summary>
        private volatile string _pendingRequestCommand;
        /// <summary>
        /// The read loop's condition, cleared by Dispose before the port is closed so the resulting
        /// read exception ends the loop quietly.
        /// </summary>
        private volatile bool _readThreadShouldBeRunning;
        /// <summary>
        /// Starts true, so a freshly opened port reports as healthy before any line arrives.
        /// </summary>
        private volatile bool _connectionHealthy = true;
        /// <summary>
        /// Set at the start of Dispose so new and queued requests fail immediately instead of
        /// writing to a closing port.
        /// </summary>
        private volatile bool _disposing;

        /// <summary>
        /// Holds one queue per running GetLevelData enumerator. Access is guarded by locking the
        /// list itself.
        /// </summary>
        private readonly List<ConcurrentQueue<LevelReading>> _levelQueues = new();

        /// <summary>
        /// The port is opened inside the constructor, so an Open failure throws from here and the
        /// read thread is never started.
        /// </summary>
        public LevelerConnection(string portName, ILogger<LevelerConnection> log)
        {
            Port = portName;
            IsDisposed = false;
            _log = log;

            _readThread = new Thread(Read)
            {
                Name = "LevelerPortRead"
            };
            // The 500 ms ReadTimeout makes ReadLine return regularly with a TimeoutException,
            // which lets the read loop recheck its running flag while the line is idle.
            _port = new SerialPort(portName)
            {
                ReadTimeout = 500,
                WriteTimeout = RequestTimeoutMs,
                DtrEnable = true // Does not work on Linux when set before Open, see https://github.com/dotnet/runtime/issues/26740
            };
            _port.Open();
            _log.LogDebug("Leveler connected using {PortName}.", portName);
            // The flag must be set before Start, or the loop would see false and exit at once.
            _readThreadShouldBeRunning = true;
            _readThread.Start();
        }

        /// <summary>
        /// Per-chunk and final-verification timeouts for UpdateFirmware. They are longer than
        /// RequestTimeoutMs because the device writes and verifies flash before replying.
        /// </summary>
        private const int FwDataTimeoutMs = 10_000;
        private const int FwEndTimeoutMs = 30_000;

        /// <summary>
        /// A second call throws ObjectDisposedException. The order matters: the flag comes first so
        /// new requests fail, then the pending request is failed and the slot is released so
        /// waiting callers wake and see the flag. The holder's own Release in SendRequest may then
        /// find the semaphore full, and that case is caught there.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(nameof(LevelerConnection));

            _disposing = true;
            _readThreadShouldBeRunning = false;
            if (_pendingRequestTcs != null)
                _pendingRequestTcs.TrySetException(new ObjectDisposedException("Connection disposed while awaiting response!"));
            if (_pendingRequestSema.CurrentCount < 1)
                _pendingRequestSema.Release();

            try
            {
                _port.DtrEnable = false; // Cleanly eject? Arduino pulled this pin low and reset it, that's useful for the device, but not for us.
            }
            catch
            {
                // It's okay tried our best.
            }

            // Kill that port, the read-thread is waiting for data synchronously, Close() should unblock wait.
            // We'll use BaseStream.Close() here to be able to hold the Stream object itself to be able to cleanly close it later
            // https://github.com/dotnet/runtime/issues/60825
            try
            {
                // Closing the stream makes the blocked ReadLine throw; because the running flag is
                // already false, Read exits without counting a failure.
                _port.BaseStream.Close();
            }
            catch
            {
                // Close likely crashed because of a port failure, try SerialPort.Close instead
                try
                {
                    _port.Close();
                }
                catch
                {
                    // Okay, we can't close that port but we'll throw it away anyway.
                }
            }

            // Disposal does not hang on a stuck read thread; after 2 seconds it logs a warning and
            // continues.
            if (!_readThread.Join(2000))
                _log.LogWarning("Read thread did not exit within 2 seconds — continuing disposal");
            _port.Dispose();

            // Set last, so a Dispose that throws part-way can be called again.
            IsDisposed = true;
        }

        /// <summary>
        /// Uses RequestTimeoutMs and cannot be cancelled.
        /// </summary>
        private Task<string> SendRequest(string request) => SendRequest(request, CancellationToken.None);

        private Task<string> SendRequest(string request, CancellationToken cancellationToken) => SendRequest(request, RequestTimeoutMs, cancellationToken);

        /// <summary>
        /// The flow is: take the slot, publish the command name and a fresh completion source,
        /// register a timeout or cancellation callback that fails that source, write the line,
        /// start the timer, then await the read thread's result. The disposing flag is checked
        /// before and after waiting, because Dispose may begin while a caller is queued. A
        /// cancelled caller token gives TaskCanceledException, an expired timer gives
        /// TimeoutException, and an "*ERR" reply gives MalformedResponseException.
        /// </summary>
        private async Task<string> SendRequest(string request, int timeoutMs, CancellationToken cancellationToken)
        {
            if (_disposing)
                throw new ObjectDisposedException(nameof(LevelerConnection), "Connection is being disposed");

            var command = CommandName(request);
            _log.LogTrace("Request {Command} - Waiting for _pendingRequestSema", command);
            if (!await _pendingRequestSema.WaitAsync(CommSlotTimeoutMs, cancellationToken))
                throw new InvalidOperationException("Unable to get a comm slot! Too much load!");

            TaskCompletionSource<string> tcs;
            try
            {
                if (_disposing)
                    throw new ObjectDisposedException(nameof(LevelerConnection), "Connection is being disposed");

                _log.LogTrace("Request {Command} - _pendingRequestSema taken", command);
                // Continuations run asynchronously so that TrySetResult on the read thread does
                // not run the caller's code inline and stall reading.
                tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Both fields are published before the line is written so the read thread can
                // match a fast reply.
                _pendingRequestCommand = command;
                _pendingRequestTcs = tcs;
                using var timeoutCts = new CancellationTokenSource();
                // The linked source is created only when the caller's token can be cancelled;
                // otherwise the timeout token alone is used.
                using var linkedCts = cancellationToken.CanBeCanceled
                    ? CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken)
                    : null;

                var token = linkedCts?.Token ?? timeoutCts.Token;
                using var registration = token.Register(() =>
                {
                    // Checking the caller's token tells a user cancellation apart from the timer,
                    // which fires through the same linked token.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _log.LogTrace("Cancelling pending request from external CancellationToken");
                        tcs.TrySetCanceled(cancellationToken);
                    }
                    else
                    {
                        _log.LogTrace("Cancelling pending request from timeout CancellationTokenSource");
                        tcs.TrySetException(new TimeoutException("Request " + command + " timed out!"));
                    }
                });

                // WriteLine appends the port's NewLine. A write that exceeds WriteTimeout throws
                // here, and the finally block still frees the slot.
                _port.WriteLine(request.TrimEnd());
                // The timer starts only after the write, so time spent blocked in WriteLine is not
                // counted against timeoutMs.
                timeoutCts.CancelAfter(timeoutMs);
                _log.LogTrace("Request {Command} - request sent", command);
                var response = await tcs.Task;
                _log.LogTrace("Request {Command} - response arrived", command);
                // The read thread also accepts "*ERR;" lines for any pending command, and here
                // they become exceptions.
                if (response.StartsWith("*ERR"))
                    throw new MalformedResponseException(request, response);
                return response;
            }
            finally
            {
                // The shared fields are cleared before the slot is released, so this cleanup
                // cannot wipe the fields of the next request that takes the slot.
                _pendingRequestTcs = null;
                _pendingRequestCommand = null;
                try
                {
                    _pendingRequestSema.Release();
                }
                catch (SemaphoreFullException)
                {
                    // Trying to release the lock twice?
                }
            }
        }

        /// <summary>
        /// The search starts at index 1 to skip the leading '*'. For example, "*GAIN!;AUTO" gives
        /// "GAIN", "*FWUPDATE?" gives "FWUPDATE", and "*RST!" gives "RST". A request with no
        /// separator, such as "*PING", gives "PING".
        /// </summary>
        private static string CommandName(string request)
        {
            // "*CMD?;args" or "*CMD!" or "*CMD;response..."
            var separator = request.IndexOfAny(new[]{'?', '!', ';'}, 1);
            return separator >= 0 ? request[1..separator] : request[1..].TrimEnd();
        }

        /// <summary>
        /// Runs on the dedicated thread. Read timeouts from an idle line are ignored and do not
        /// count as failures, and any successfully read line resets the failure count.
        /// </summary>
        public void Read()
        {
            var fails = 0;
            while (_readThreadShouldBeRunning)
            {
                try
                {
                    // Removes NUL characters and then whitespace, including a trailing '\r', from
                    // both ends before the line is routed.
                    var line = _port.ReadLine().Trim('\0').Trim();
                    fails = 0;
                    _connectionHealthy = true;
                    if (!string.IsNullOrWhiteSpace(line))
                        ProcessLine(line);
                }
                catch (TimeoutException)
                {
                }
                // Port closed on disposal (BaseStream.Close above unblocks ReadLine with e.g. InvalidOperationException)
                catch (Exception) when (!_readThreadShouldBeRunning)
                {
                    // Reached during Dispose, where the closed port makes ReadLine throw.
                    break;
                }
                catch (Exception e)
                {
                    _connectionHealthy = false;
                    fails++;
                    _log.LogWarning(e, "Unable to read from serial port. (Fail count: {ReadFailedCount})", fails);
                    if (fails >= StopThreadAfterReadFails)
                    {
                        _log.LogError("Stopping read thread after {ReadFailedCount} failed reads in a row", fails);
                        // Fails the waiting caller now instead of leaving it to its timeout. After
                        // the loop ends nothing reads the port, so each later request ends by its
                        // own timeout.
                        _pendingRequestTcs?.TrySetException(new ObjectDisposedException("Read thread stopped while awaiting response!"));
                        break;
                    }

                    // This pause keeps a broken port from filling the log in a tight loop.
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Runs on the read thread and routes each line by its first characters. Lines that match
        /// no known prefix are logged and dropped.
        /// </summary>
        private void ProcessLine(string line)
        {
            _log.LogTrace(line);

            // A line read while the device is mid-way through a slow operation can come back truncated,
            // with the start of a fresh response '*RESP;n' spliced in later, e.g. 'v6.2028*GAIN;OK'. Drop the
            // garbled part so the response still matches the pending request — assume the response start is intact.
            var responseIndex = line.IndexOf('*');
            // Only a '*' after position 0 that starts a generic error or the awaited command's
            // response counts as splicing. With "v6.2028*GAIN;OK" while GAIN is awaited the index is
            // 7, so "v6.2028" is logged and "*GAIN;OK" is processed. Any other '*', such as one in
            // the network name of a "#WIFISTATE;" line, leaves the line whole.
            var awaitedCommand = _pendingRequestCommand;
            if (responseIndex > 0 && (line.AsSpan(responseIndex).StartsWith("*ERR;")
                || awaitedCommand != null && line.AsSpan(responseIndex).StartsWith("*" + awaitedCommand)))
            {
                _log.LogWarning("Discarding truncated data spliced before a response: {Garbage}", line[..responseIndex]);
                line = line[responseIndex..];
            }

            // Responses and error messages always begin with a '*' with the command to follow.
            if (line.StartsWith("*"))
            {
                // The volatile fields are copied once so the checks below use a consistent pair,
                // even if SendRequest clears them meanwhile.
                var pending = _pendingRequestTcs;
                var pendingCommand = _pendingRequestCommand;
                if (pending == null)
                {
                    _log.LogWarning("Discarding response without pending request: {Line}", line);
                    return;
                }
                // A response (other than generic errors) has to match the command being awaited,
                // otherwise it is a stale response to a request that already timed out (and
                // possibly slipped into the next pending request).
                if (!line.StartsWith("*ERR;") && !line.StartsWith("*" + pendingCommand + ";") && line != "*" + pendingCommand)
                {
                    _log.LogWarning("Discarding stale response {Line} while waiting for {Command}", line, pendingCommand);
                    return;
                }
                // A GAIN reply matches "*GAIN;OK" or "*GAIN", but not "*GAINX;1", because the name
                // must be followed by ';' or end the line. TrySetResult does nothing if a timeout
                // or cancellation already completed the task.
                pending.TrySetResult(line);
            }
            else if (line.StartsWith("#L"))
            {
                // Level lines are handled without any pending request and never complete one.
                AutonomousLevelReceived(line);
            }
            else if (line.StartsWith("#ETHSTATE;") || line.StartsWith("#WIFISTATE;"))
            {
                AutonomousNetworkStatusReceived(line);
            }
            else
            {
                _log.LogWarning("Discarding line: {line}", line);
            }
        }

        /// <summary>
        /// The device first receives BEGIN with the image length and its lowercase hex SHA-256, and
        /// replies with a maximum chunk size. Each DATA request then carries an offset, and the
        /// reply gives the offset to send next. "ERR OFFSET" makes the sender resume from the
        /// device's offset instead of failing. END asks the device to verify the image.
        /// Cancellation is checked only between chunks, because the token is not passed to
        /// SendRequest.
        /// </summary>
        public async Task UpdateFirmware(Stream image, FirmwareImageFormat format, Action<FirmwareUpdateProgress> progress = null, bool reboot = true, CancellationToken cancellationToken = default)
        {
            var data = await ReadFirmwareImage(image, format, cancellationToken);
            var sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();

            progress?.Invoke(new FirmwareUpdateProgress(FirmwareUpdateStage.Starting, 0, data.Length));
            var request = $"*FWUPDATE!;BEGIN;{data.Length};{sha256}";
            // BEGIN uses the default 1000 ms timeout.
            var response = await SendRequest(request);
            var fields = response.Split(';');
            if (fields.Length < 2 || fields[0] != "*FWUPDATE")
                throw new MalformedResponseException("*FWUPDATE!;BEGIN", response);
            // The device's refusal reason from field 1 is carried in the exception.
            if (fields[1] != "OK")
                throw new FirmwareUpdateException("Device refused firmware update", fields[1]);
            // NumberStyles.None rejects signs and whitespace, so only a plain positive integer is
            // accepted as the chunk limit.
            if (fields.Length < 3 || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var chunkMax) || chunkMax <= 0)
                throw new MalformedResponseException("*FWUPDATE!;BEGIN", response);
            // This rounds down to a multiple of 3, for example 4000 becomes 3999 bytes, which
            // encode to exactly 5332 Base64 characters.
            chunkMax -= chunkMax % 3; // Keep chunks base64 padding-free

            _log.LogInformation("Firmware update started: {Size} bytes, chunk size {ChunkMax}", data.Length, chunkMax);
            try
            {
                var offset = 0;
                while (offset < data.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Only the final chunk can be shorter and therefore padded.
                    var chunk = Math.Min(chunkMax, data.Length - offset);
                    var encoded = Convert.ToBase64String(data, offset, chunk);
                    response = await SendRequest($"*FWDATA!;{offset};{encoded}", FwDataTimeoutMs, CancellationToken.None);
                    fields = response.Split(';');
                    if (fields.Length < 2 || fields[0] != "*FWDATA")
                        throw new MalformedResponseException($"*FWDATA!;{offset}", response);
                    if (fields[1] == "OK" || fields[1] == "ERR OFFSET")
                    {
                        // The device's next offset may move backwards when resyncing, but it must
                        // not exceed the image length. The loop ends when it equals data.Length.
                        if (fields.Length < 3 || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var next) || next > data.Length)
                            throw new MalformedResponseException($"*FWDATA!;{offset}", response);
                        if (fields[1] != "OK")
                            _log.LogWarning("Firmware update offset resync: {Offset} -> {Next}", offset, next);
                        offset = next;
                    }
                    else
                    {
                        // Any status other than OK or ERR OFFSET stops the transfer, and the catch
                        // below sends an abort.
                        throw new FirmwareUpdateException($"Firmware write failed at offset {offset}", fields[1]);
                    }
                    progress?.Invoke(new FirmwareUpdateProgress(FirmwareUpdateStage.Transferring, offset, data.Length));
                }

                progress?.Invoke(new FirmwareUpdateProgress(FirmwareUpdateStage.Verifying, data.Length, data.Length));
                // Verification gets the longest timeout, since the device checks the whole image
                // before replying.
                response = await SendRequest("*FWUPDATE!;END", FwEndTimeoutMs, CancellationToken.None);
                if (response != "*FWUPDATE;OK")
                {
                    fields = response.Split(';');
                    if (fields.Length >= 2 && fields[0] == "*FWUPDATE")
                        throw new FirmwareUpdateException("Firmware verification failed", fields[1]);
                    throw new MalformedResponseException("*FWUPDATE!;END", response);
                }
            }
            catch (Exception e) when (e is not ObjectDisposedException)
            {
                // TryAbortFirmwareUpdate only logs its own failure, so the original exception is
                // the one rethrown.
                await TryAbortFirmwareUpdate();
                throw;
            }

            _log.LogInformation("Firmware image verified, boot partition set");
            if (reboot)
            {
                progress?.Invoke(new FirmwareUpdateProgress(FirmwareUpdateStage.Rebooting, data.Length, data.Length));
                // A failed reset throws after the image was already accepted, and the Completed
                // progress is then not reported.
                await ResetDevice();
            }
            progress?.Invoke(new FirmwareUpdateProgress(FirmwareUpdateStage.Completed, data.Length, data.Length));
        }

        /// <summary>
        /// Field 1 is parsed case-insensitively as a device state, fields 2 and 3 as longs, field 4
        /// as text, and field 5 is true only when it is "PENDING".
        /// </summary>
        public async Task<FirmwareUpdateStatus> GetFirmwareUpdateStatus()
        {
            var response = await SendRequest("*FWUPDATE?");
            try
            {
                var fields = response.Split(';');
                return new FirmwareUpdateStatus(
                    Enum.Parse<FirmwareUpdateDeviceState>(fields[1], true),
                    long.Parse(fields[2], CultureInfo.InvariantCulture),
                    long.Parse(fields[3], CultureInfo.InvariantCulture),
                    fields[4],
                    fields[5] == "PENDING");
            }
            catch (Exception e)
            {
                throw new MalformedResponseException("*FWUPDATE?", response, e);
            }
        }

        public async Task AbortFirmwareUpdate()
        {
            var response = await SendRequest("*FWUPDATE!;ABORT");
            if (response != "*FWUPDATE;OK")
                throw new MalformedResponseException("*FWUPDATE!;ABORT", response);
        }

        /// <summary>
        /// Best effort: the abort is used on error paths where a second exception would hide the
        /// first.
        /// </summary>
        private async Task TryAbortFirmwareUpdate()
        {
            try
            {
                await AbortFirmwareUpdate();
            }
            catch (Exception e)
            {
                _log.LogWarning(e, "Unable to abort firmware update on device");
            }
        }

        /// <summary>
        /// A binary image is copied as is. An Intel HEX image is read as text, with the encoding
        /// detected from any byte order mark, leaving the caller's stream open, and then converted
        /// to bytes. An empty result is rejected before any request is sent.
        /// </summary>
        private static async Task<byte[]> ReadFirmwareImage(Stream image, FirmwareImageFormat format, CancellationToken cancellationToken)
        {
            byte[] data;
            switch (format)
            {
                case FirmwareImageFormat.Binary:
                    using (var ms = new MemoryStream())
                    {
                        await image.CopyToAsync(ms, cancellationToken);
                        data = ms.ToArray();
                    }
                    break;
                case FirmwareImageFormat.IntelHex:
                    using (var reader = new StreamReader(image, null, true, -1, true))
                        data = IntelHexParser.Parse(new StringReader(await reader.ReadToEndAsync(cancellationToken)));
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(format));
            }

            if (data.Length == 0)
                throw new FirmwareUpdateException("Firmware image is empty", null);
            return data;
        }

        /// <summary>
        /// The "ERR BUSY" reply is checked first and reported as a firmware update conflict rather
        /// than a malformed reply.
        /// </summary>
        public async Task RebootToBootloader()
        {
            var response = await SendRequest("*BOOTLOADER!;ROM");
            if (response == "*BOOTLOADER;ERR BUSY")
                throw new FirmwareUpdateException("Cannot enter bootloader while a firmware update is active", "BUSY");
            if (response != "*BOOTLOADER;OK")
                throw new MalformedResponseException("*BOOTLOADER!;ROM", response);
        }

        /// <summary>
        /// Fields 1 to 4 go to the constructor in reply order; fewer fields are reported as
        /// malformed.
        /// </summary>
        public async Task<LevelerInfo> GetInfo()
        {
            var response = await SendRequest("*INFO?");
            try
            {
                var fields = response.Split(';');
                return new LevelerInfo(fields[1], fields[2], fields[3], fields[4]);
            }
            catch (Exception e)
            {
                throw new MalformedResponseException("*INFO?", response, e);
            }
        }

        public async Task SetTickEnabled(bool enabled)
        {
            await SetTickEnabled(enabled, CancellationToken.None);
        }

        /// <summary>
        /// Takes a token so GetLevelData can bound the request with its own cancellation or short
        /// timeout.
        /// </summary>
        private async Task SetTickEnabled(bool enabled, CancellationToken cancellationToken)
        {
            var request = "*TICK!;" + (enabled ? "ON" : "OFF");
            var response = await SendRequest(request, cancellationToken);
            if (response != "*TICK;OK")
                throw new MalformedResponseException(request, response);
        }

        /// <summary>
        /// The queue is registered before TICK ON is sent, so readings that arrive right after the
        /// reply are kept. The queue is polled every 100 ms. Cancellation ends the sequence
        /// normally rather than with an exception. The finally block also runs when the consumer
        /// stops enumerating early, and the last subscriber to leave switches ticking off.
        /// </summary>
        public async IAsyncEnumerable<LevelReading> GetLevelData([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var levelQueue = new ConcurrentQueue<LevelReading>();
            lock (_levelQueues)
            {
                _levelQueues.Add(levelQueue);
            }

            try
            {
                await SetTickEnabled(true, cancellationToken);
            }
            catch
            {
                // If enabling ticks fails, the queue is removed so dead queues do not keep
                // collecting readings.
                lock (_levelQueues)
                {
                    _levelQueues.Remove(levelQueue);
                }
                throw;
            }

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    LevelReading reading = null;
                    try
                    {
                        // Waits until a reading is available or the token is cancelled, whichever
                        // comes first.
                        while (!levelQueue.TryDequeue(out reading) && !cancellationToken.IsCancellationRequested)
                            await Task.Delay(100, cancellationToken);
                    }
                    catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                    }

                    // A null reading only happens after cancellation, which ends the sequence.
                    if (reading == null)
                        break;
                    yield return reading;
                }
            }
            finally
            {
                bool lastClient;
                lock (_levelQueues)
                {
                    // Check if this is the last client
                    _levelQueues.Remove(levelQueue);
                    lastClient = _levelQueues.Count == 0;
                }

                // Other subscribers still need ticks, so only the last one sends OFF.
                if (lastClient)
                {
                    // Send OFF for TICK
                    try
                    {
                        // The 500 ms limit keeps cleanup short; SendRequest's own 1000 ms timeout
                        // applies as well.
                        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                        await SetTickEnabled(false, cts.Token);
                    }
                    catch
                    {
                        // Don't care, fails because of timeout
                    }
                }
            }
        }

        /// <summary>
        /// The timestamp is the local time the line was processed, not a device time. A reading is
        /// parsed once, and the same object is added to every current queue. The queues have no
        /// size limit.
        /// </summary>
        private void AutonomousLevelReceived(string line)
        {
            // "#L;lpeq1s;lpeq10s;fenledex;lpeq10min;lpeqst;lpeqlt"
            var fields = line.Split(';');
            // Exactly 7 fields are required; any other count is logged and dropped.
            if (fields.Length != 7)
            {
                _log.LogWarning("Unable to read Level line: {line}", line);
                return;
            }

            try
            {
                var reading = new LevelReading(DateTimeOffset.Now,
                    float.Parse(fields[1], CultureInfo.InvariantCulture),
                    float.Parse(fields[2], CultureInfo.InvariantCulture),
                    float.Parse(fields[3], CultureInfo.InvariantCulture),
                    float.Parse(fields[4], CultureInfo.InvariantCulture),
                    float.Parse(fields[5], CultureInfo.InvariantCulture),
                    float.Parse(fields[6], CultureInfo.InvariantCulture));

                // Send to every client
                ConcurrentQueue<LevelReading>[] queues;
                // The list is copied under the lock and the queues are filled outside it, so
                // subscribers joining or leaving do not block on enqueueing.
                lock (_levelQueues)
                    queues = _levelQueues.ToArray();
                foreach (var queue in queues)
                {
                    queue.Enqueue(reading);
                }
            }
            catch (FormatException e)
            {
                // Only FormatException is caught here; a value that is too large parses as
                // infinity instead of failing.
                _log.LogWarning(e, "Unable to parse Level line: {line}", line);
            }
        }

        public async Task ResetDevice()
        {
            var response = await SendRequest("*RST!");
            if (response != "*RST;OK")
                throw new MalformedResponseException("*RST!", response);
        }

        /// <summary>
        /// A reply with 7 or more fields includes the control source, the source text and the time
        /// since the last calibration in milliseconds. For example, "90000" becomes 1.5 minutes,
        /// and an empty field becomes null. Shorter replies get the None source, an empty text and
        /// a null time.
        /// </summary>
        public async Task<LevelerState> GetState()
        {
            var response = await SendRequest("*STATE?");
            try
            {
                var fields = response.Split(';');
                // Calibration/control fields were added later — older firmware responds without them
                var hasCalibration = fields.Length >= 7;
                var measurementCount = int.Parse(fields[1], CultureInfo.InvariantCulture);
                var fenledex = float.Parse(fields[2], CultureInfo.InvariantCulture);
                // Field 3 counts as bypass only when it is exactly "BYPASS".
                var bypass = fields[3] == "BYPASS";
                var source = hasCalibration ? ParseSource(fields[4]) : LevelerControlSource.None;
                var fenledexSource = hasCalibration ? fields[5] : "";
                var lastCalibration = hasCalibration && fields[6].Length > 0
                    ? TimeSpan.FromMilliseconds(long.Parse(fields[6], CultureInfo.InvariantCulture))
                    : (TimeSpan?)null;
                return new LevelerState(measurementCount, fenledex, bypass, source, fenledexSource, lastCalibration);
            }
            catch (Exception e)
            {
                throw new MalformedResponseException("*STATE?", response, e);
            }
        }

        /// <summary>
        /// Field 1 is the gain as an invariant-culture float and field 2 is the control source.
        /// </summary>
        public async Task<GainState> GetGain()
        {
            var response = await SendRequest("*GAIN?");
            try
            {
                var fields = response.Split(';');
                return new GainState(float.Parse(fields[1], CultureInfo.InvariantCulture), ParseSource(fields[2]));
            }
            catch (Exception e)
            {
                throw new MalformedResponseException("*GAIN?", response, e);
            }
        }

        /// <summary>
        /// The value is sent with two decimals in invariant culture, so 3.456 becomes
        /// "*GAIN!;3.46". With torvaViaState set to 2 the line becomes "*GAIN!;3.46;2".
        /// </summary>
        public async Task SetGain(float reductionDb, int? torvaViaState = null)
        {
            var request = "*GAIN!;" + reductionDb.ToString("F2", CultureInfo.InvariantCulture);
            if (torvaViaState.HasValue)
                request += ";" + torvaViaState.Value.ToString(CultureInfo.InvariantCulture);
            var response = await SendRequest(request);
            if (response != "*GAIN;OK")
                throw new MalformedResponseException(request, response);
        }

        /// <summary>
        /// Unknown or empty text maps to None rather than throwing.
        /// </summary>
        internal static LevelerControlSource ParseSource(string s) => s switch
        {
            "USB" => LevelerControlSource.Usb,
            "NET" => LevelerControlSource.Network,
            _ => LevelerControlSource.None
        };

        /// <summary>
        /// Same reply check as SetGain, but it sends the literal AUTO argument instead of a number.
        /// </summary>
        public async Task SetGainAuto()
        {
            var response = await SendRequest("*GAIN!;AUTO");
            if (response != "*GAIN;OK")
                throw new MalformedResponseException("*GAIN!;AUTO", response);
        }

        /// <summary>
        /// True only when field 1 is exactly "ON"; a reply without field 1 is reported as
        /// malformed.
        /// </summary>
        public async Task<bool> GetBypass()
        {
            var response = await SendRequest("*BYPASS?");
            try
            {
                return response.Split(';')[1] == "ON";
            }
            catch (Exception e)
            {
                throw new MalformedResponseException("*BYPASS?", response, e);
            }
        }

        /// <summary>
        /// Any reply other than "*BYPASS;OK" is reported as malformed.
        /// </summary>
        public async Task SetBypass(bool enabled)
        {
            var request = "*BYPASS!;" + (enabled ? "ON" : "OFF");
            var response = await SendRequest(request);
            if (response != "*BYPASS;OK")
                throw new MalformedResponseException(request, response);
        }
    }
}
