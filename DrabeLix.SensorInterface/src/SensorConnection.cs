using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace DrabeLix.SensorInterface;

internal partial class SensorConnection : ISensorConnection
{
    private readonly SerialPort _port;
    private readonly ILogger _log;
    /// <summary>
    /// One-slot gate: replies carry no request id, so at most one request may be outstanding, and a
    /// "*" line is matched to whichever request holds the slot. It is released by ProcessLine on a
    /// reply, by SendRequest's catch on failure, or by Dispose.
    /// </summary>
    private readonly SemaphoreSlim _pendingRequestSema = new(1, 1);
    private readonly Thread _readThread;
    private readonly Thread _parseThread;
    /// <summary>
    /// Completion source of the request that holds the slot. SendRequest sets it; it is completed
    /// by ProcessLine, the timeout callback, the read thread when it gives up, or Dispose. It is
    /// null when no request is waiting.
    /// </summary>
    private TaskCompletionSource<string>? _pendingRequestTcs;
    /// <summary>
    /// Unbounded hand-off from the read thread to the parse thread for every non-"*" line;
    /// CompleteAdding in Dispose ends the parse loop once it has drained.
    /// </summary>
    private readonly BlockingCollection<string> _autonomousLines = new(new ConcurrentQueue<string>());
    /// <summary>
    /// Holds one queue per running GetMeasureData enumeration; the list object itself is the lock
    /// for add, remove and snapshot.
    /// </summary>
    private List<ConcurrentQueue<MeasureValue>> _measureValueQueues = [];
    private TimeSpan _measureValueTimeOut = TimeSpan.FromMilliseconds(1500); // Time between autonomous sample messages is 1000ms
    /// <summary>
    /// A failed port read clears this and the next successful read sets it again; it is folded into
    /// UnderlyingPortIsOpen.
    /// </summary>
    private volatile bool _connectionHealthy = true;
    private volatile bool _readThreadShouldBeRunning;
    private volatile bool _disposing; // Set once Dispose begins, so in-flight requests fail fast instead of hanging until timeout
    /// <summary>
    /// Running count of serial driver error events, incremented atomically because ErrorReceived
    /// fires on a thread of its own.
    /// </summary>
    private long _serialErrorCount;
    /// <summary>
    /// A 0 or 1 flag so the backlog warning is logged once per backlog episode; see DispatchLine.
    /// </summary>
    private int _queueBacklogWarned;

    /// <summary>
    /// Used three ways: the wait for the request slot, the serial write timeout and the wait for
    /// the reply. One request can therefore take up to about three seconds before it fails.
    /// </summary>
    private const int RequestTimeoutMs = 1_000;
    private const string ProtocolDateFormat = "yyyy-MM-dd";
    /// <summary>
    /// Counts consecutive failures. With the 500 ms sleep after each, the read thread gives up
    /// after roughly ten seconds of continuous errors.
    /// </summary>
    private const int StopThreadAfterReadFails = 20;
    private const int ReadChunkBytes = 8192;
    private const int InitialLineBufferBytes = 16384;
    /// <summary>
    /// The line buffer starts at 16384 bytes and doubles to 32768 and then 65536; a line that would
    /// need more is dropped.
    /// </summary>
    private const int MaxLineBytes = 65536;
    private const int QueueBacklogWarnThreshold = 200;

    /// <summary>
    /// Opens the port before either thread starts, so if Open throws, no thread is running.
    /// ReadTimeout is infinite because the read thread blocks until data arrives or Dispose closes
    /// the stream.
    /// </summary>
    public SensorConnection(string portName, ILogger<SensorConnection> log)
    {
        Port = portName;
        _log = log;
        _readThread = new Thread(Read) { Name = "SensorPortRead", IsBackground = true };
        _parseThread = new Thread(ParseLoop) { Name = "SensorPortParse", IsBackground = true };
        _port = new SerialPort(portName)
        {
            ReadTimeout = SerialPort.InfiniteTimeout,
            WriteTimeout = RequestTimeoutMs,
            ReadBufferSize = 32768
        };
        // The handler only logs and counts; it touches neither the line buffer nor the pending
        // request.
        _port.ErrorReceived += (_, e) =>
        {
            var total = Interlocked.Increment(ref _serialErrorCount);
            _log.LogError("Serial error on {PortName}: {EventType} - bytes were dropped (total {Total})", Port, e.EventType, total);
        };
        _port.Open();
        _log.LogDebug("Sensor connected using {PortName}.", portName);
        // The flag must be true before the read thread starts, or the loop condition is false and
        // the thread exits at once.
        _readThreadShouldBeRunning = true;
        _readThread.Start();
        _parseThread.Start();
    }

    /// <summary>
    /// Parses the field after the first ';' by enum name or number. Any parse failure, including a
    /// reply without ';' (index out of range), is logged and rethrown as MalformedResponseException
    /// carrying the raw reply.
    /// </summary>
    public async Task<ADCChannel> GetCurrentADCChannel()
    {
        var channelResponse = await SendRequest("*ADCCHANNEL?");
        try
        {
            var channelSplit = channelResponse.Split(';');
            var channel = (ADCChannel)Enum.Parse(typeof(ADCChannel), channelSplit[1]);
            _log.LogDebug("{request} returned a valid result.", "*ADCCHANNEL?");
            return channel;
        }
        catch (TimeoutException)
        {
            _log.LogWarning("{request} timed out.", "*ADCCHANNEL?");
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{request} threw an exception.", "*ADCCHANNEL?");
            throw new MalformedResponseException("*ADCCHANNEL?", channelResponse, ex);
        }
    }

    /// <summary>
    /// The enum name from ToString goes on the wire after ';', and only the exact reply
    /// "*ADCCHANNEL;OK" counts as success.
    /// </summary>
    public async Task SetCurrentADCChannel(ADCChannel channel)
    {
        var setChannelResponse = await SendRequest("*ADCCHANNEL!;" + channel);
        if (setChannelResponse != "*ADCCHANNEL;OK")
        {
            throw new InvalidOperationException("Invalid response from Sensor: " + setChannelResponse);
        }
        else
        {
            _log.LogDebug("{request} set successful.", "*ADCCHANNEL!");
        }
    }
    
    public string Port { get; }
    public bool IsDisposed { get; private set; } = false;

    /// <summary>
    /// True only when the port object exists, reports open, and the last read attempt did not fail.
    /// An open port can still report false during a streak of read errors.
    /// </summary>
    public bool UnderlyingPortIsOpen => _port != null && _port.IsOpen && _connectionHealthy;

    /// <summary>
    /// Core exchange used by every command method. It fails fast once Dispose has begun, then waits
    /// up to RequestTimeoutMs for the single slot and throws InvalidOperationException if none
    /// frees up. It returns the trimmed reply line that ProcessLine delivered through the
    /// completion source.
    /// </summary>
    private async Task<string> SendRequest(string request)
    {
        if (_disposing)
        {
            throw new ObjectDisposedException(nameof(SensorConnection), "Connection is being disposed");
        }

        // Precondition: each request is at least four characters long, which every command string
        // here is.
        _log.LogTrace("Request (4 ch): {RequestSub} - Waiting for _pendingRequestSema", request[..4]);
        if (!await _pendingRequestSema.WaitAsync(RequestTimeoutMs))
        {
            throw new InvalidOperationException("Unable to get a comm slot! Too much load!");
        }
        _log.LogTrace("Request (4 ch): {RequestSub} - _pendingRequestSema taken", request[..4]);
        TaskCompletionSource<string>? tcs = null;
        try
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // read thread when ProcessLine calls TrySetResult. A slow caller therefore cannot
            // stall the port reader.
            _pendingRequestTcs = tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            using var ct = new CancellationTokenSource();
            // On timeout the callback fails this request's own tcs; TrySetException does nothing
            // if a reply already completed it. Passing false for useSynchronizationContext runs
            // the callback on the timer's thread.
            ct.Token.Register(() =>
            {
                if (_pendingRequestTcs is null) return;
                _log.LogTrace("Cancelling pending request from timeout CancellationTokenSource");
                tcs.TrySetException(new TimeoutException("Request timed out!"));
            }, false);

            // WriteLine appends the port's NewLine. The request is trimmed first so trailing
            // whitespace or line breaks in an argument don't reach the device as extra characters.
            _port.WriteLine(request.TrimEnd());

            // The timer starts only after the write returns, so the reply gets a full
            // RequestTimeoutMs no matter how long the write took.
            ct.CancelAfter(RequestTimeoutMs);

            _log.LogTrace("Request (4 ch): {RequestSub} - request sent", request[..4]);
            // Throws TimeoutException if the timer fires, or ObjectDisposedException if Dispose or
            // the read thread fails the source.
            var result = await tcs.Task;
            // This is cleared so later "*" lines that arrive with no request in flight fall
            // through to the warning branch of ProcessLine. The slot is already free, so only this
            // request's own TCS is cleared, never that of a request that has taken the slot since.
            Interlocked.CompareExchange(ref _pendingRequestTcs, null, tcs);
            _log.LogTrace("Request (4 ch): {RequestSub} - response arrived", request[..4]);
            // A device error reply still counts as a completed exchange. The semaphore was already
            // released by ProcessLine, so the catch sees the completed TCS and does not release it
            // twice.
            if (result.StartsWith("*ERR"))
            {
                throw new MalformedResponseException(request, result);
            }
            return result;
        }
        catch (Exception)
        {
            // This releases only if no reply completed this request: the read thread released the
            // slot for such a reply, and releasing twice would let two requests share one reply
            // slot. The count check covers Dispose, which frees the slot itself.
            if (tcs?.Task.IsCompletedSuccessfully != true && _pendingRequestSema.CurrentCount < 1) _pendingRequestSema.Release();
            Interlocked.CompareExchange(ref _pendingRequestTcs, null, tcs);
            throw;
        }
    }

    /// <summary>
    /// Dedicated port-reading thread: pulls bytes in large chunks and splits them
    /// into protocol lines. Solicited "*" responses are completed inline (immediate,
    /// never queued) so a request never waits behind autonomous lines; everything
    /// else is queued for the parser thread so a slow measurement consumer can
    /// never stall the read loop and overflow the serial driver's buffer.
    /// </summary>
    public void Read()
    {
        // The chunk and line buffers are reused across reads. lineLength counts the bytes of the
        // unfinished line, which may span several chunks.
        var chunk = new byte[ReadChunkBytes];
        var lineBytes = new byte[InitialLineBufferBytes];
        var lineLength = 0;
        // Set once a line passes MaxLineBytes; after that, bytes are skipped until the next '\n'.
        var lineOversize = false;
        var readFailedCount = 0;

        while (_readThreadShouldBeRunning)
        {
            int bytesRead;
            try
            {
                // Blocks until at least one byte is available. A successful read clears the
                // failure streak and marks the connection healthy again.
                bytesRead = _port.BaseStream.Read(chunk, 0, chunk.Length);
                readFailedCount = 0;
                _connectionHealthy = true;
            }
            catch (TimeoutException)
            {
                continue; // Shouldn't happen (ReadTimeout is -1) - defensive
            }
            catch (Exception) when (!_readThreadShouldBeRunning)
            {
                break; // Port closed during disposal
            }
            catch (Exception ex)
            {
                _connectionHealthy = false;
                readFailedCount++;
                _log.LogWarning(ex, "Unable to read from serial port. (Fail count: {ReadFailedCount})", readFailedCount);
                // Example: with 20 allowed failures and a 500 ms pause after each, about ten
                // seconds of errors stop the thread. After that, UnderlyingPortIsOpen stays false.
                if (readFailedCount >= StopThreadAfterReadFails)
                {
                    _log.LogError("Stopping read thread after {ReadFailedCount} failed reads in a row", readFailedCount);
                    // Fails a waiting request at once rather than leaving it until its own
                    // timeout. The slot is left to that request's catch in SendRequest, which sees
                    // a faulted source and releases it.
                    _pendingRequestTcs?.TrySetException(new ObjectDisposedException("Read thread stopped while awaiting response!"));
                    break;
                }
                Thread.Sleep(500);
                continue;
            }

            // A Read result of zero or less is treated as no data; the 1 ms sleep keeps the loop
            // from spinning.
            if (bytesRead <= 0)
            {
                Thread.Sleep(1);
                continue;
            }

            // Scans one byte at a time: bytes other than '\n' extend the line and '\n' ends it. A
            // '\r' before the '\n' stays in the buffer and is removed by Trim below.
            for (var i = 0; i < bytesRead; i++)
            {
                var b = chunk[i];
                if (b != (byte)'\n')
                {
                    if (lineOversize) continue;
                    // Example: a 20000-byte line fills the 16384-byte buffer, grows it to 32768
                    // and completes normally. A 70000-byte line fills 65536 bytes; the next byte
                    // sets lineOversize and empties the buffer, and the rest is skipped until
                    // '\n'.
                    if (lineLength == lineBytes.Length)
                    {
                        if (lineLength >= MaxLineBytes)
                        {
                            // Pathological input without terminator - discard whole line instead of buffering forever
                            lineOversize = true;
                            lineLength = 0;
                            continue;
                        }
                        Array.Resize(ref lineBytes, Math.Min(lineBytes.Length * 2, MaxLineBytes));
                    }
                    lineBytes[lineLength++] = b;
                }
                else if (lineOversize)
                {
                    _log.LogWarning("Discarded a line longer than {MaxLineBytes} bytes with no terminator", MaxLineBytes);
                    lineOversize = false;
                    lineLength = 0;
                }
                else
                {
                    // ASCII decoding turns bytes above 127 into '?'. Trim('\0') drops NUL padding
                    // at either end before whitespace is trimmed, and blank lines are dropped
                    // without being dispatched.
                    var line = Encoding.ASCII.GetString(lineBytes, 0, lineLength).Trim('\0').Trim();
                    lineLength = 0;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    DispatchLine(line);
                }
            }
        }
    }

    /// <summary>
    /// Runs on the read thread. "*" lines go straight to ProcessLine, and other lines go into the
    /// parse queue unless adding has been completed. Errors are caught here so one bad line never
    /// ends the read loop.
    /// </summary>
    private void DispatchLine(string line)
    {
        try
        {
            if (line.StartsWith("*"))
            {
                // Solicited response: complete inline, must never wait behind queued autonomous lines
                ProcessLine(line);
            }
            else if (!_autonomousLines.IsAddingCompleted)
            {
                _autonomousLines.Add(line);
                // Count is read after Add, so it includes the line just queued.
                var backlog = _autonomousLines.Count;

                // Example: the parser falls behind and Count reaches 201. The first such line
                // flips the flag from 0 to 1 and logs. Later lines over 200 see 1 and stay silent
                // until the queue drains to a single line and the flag is reset.
                if (backlog > QueueBacklogWarnThreshold)
                {
                    if (Interlocked.Exchange(ref _queueBacklogWarned, 1) == 0)
                    {
                        _log.LogWarning("Parse queue backlog {Backlog} lines - the parser is not keeping up with the sensor", backlog);
                    }
                }
                else if (backlog <= 1)
                {
                    // Re-arm the warning once the backlog has fully drained (only the line just
                    // added is queued)
                    Interlocked.Exchange(ref _queueBacklogWarned, 0);
                }
            }
        }
        catch (Exception) when (_disposing || _autonomousLines.IsAddingCompleted)
        {
            // Raced with disposal - expected during shutdown
        }
        catch (Exception ex)
        {
            // Only the first 80 characters are logged, so a long measurement line doesn't flood
            // the log.
            _log.LogError(ex, "Unhandled error while dispatching line: {Head}", line.Length > 80 ? line[..80] : line);
        }
    }

    /// <summary>
    /// Drains the line queue and parses autonomous measurement data off the read
    /// thread, so sample delivery cannot delay request/response handling.
    /// </summary>
    private void ParseLoop()
    {
        try
        {
            // GetConsumingEnumerable blocks while the queue is empty. It ends once CompleteAdding
            // has been called and every queued line has been taken.
            foreach (var line in _autonomousLines.GetConsumingEnumerable())
            {
                try
                {
                    // The per-line catch keeps one malformed line from ending the parse thread.
                    ProcessLine(line);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Unhandled error while processing line: {Head}", line.Length > 80 ? line[..80] : line);
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // BlockingCollection disposed during shutdown - nothing left to parse
        }
    }


    /// <summary>
    /// Called from two threads: the read thread for "*" lines and the parse thread for everything
    /// else. A "*" line with no request waiting fails the first test, matches none of the "#"
    /// prefixes and ends in the discard warning.
    /// </summary>
    private void ProcessLine(string line)
    {
        if (_log.IsEnabled(LogLevel.Trace))
        {
            // The backlog threshold constant, 200, doubles as the cut length here. Longer lines
            // are logged as their first 200 characters plus the total length.
            _log.LogTrace("{Line}", line.Length > QueueBacklogWarnThreshold ? $"{line.AsSpan(0, QueueBacklogWarnThreshold)}... ({line.Length} chars)" : line);
        }
        // The pending source is copied into a local once, so a concurrent clear by SendRequest or
        // Dispose can't null it between the test and the call.
        if (line.StartsWith("*") && _pendingRequestTcs is { } pending)
        {
            // TrySetResult is used because the timeout callback or Dispose may already have
            // completed the TCS. In that case the late reply is dropped and the semaphore is left
            // to the failed request's catch in SendRequest.
            if (pending.TrySetResult(line) && _pendingRequestSema.CurrentCount < 1)
            {
                // The slot is freed here on the read thread, not in SendRequest, so the next
                // request can start as soon as the reply is in. The count check keeps the count at
                // most one if Dispose already released it.
                _pendingRequestSema.Release();
                _log.LogTrace("_pendingRequestSema released - Response (4 ch): {requestSub}", line.Length > 4 ? line[..4] : line);
            }
        }
        else if (line.StartsWith("#F"))
        {
            AutonomousFValueReceived(line);
        }
        else if (line.StartsWith("#T"))
        {
            AutonomousTickReceived(line);
        }
        else if (line.StartsWith("#I"))
        {
            AutonomousIntegrationReceived(line);
        }
        else if (line.StartsWith("#D"))
        {
            AutonomousDiagnosticsReceived(line);
        }
        else
        {
            _log.LogWarning("Discarding line: {line}", line);
        }
    }

    /// <summary>
    /// Succeeds only on one exact reply string. Any other reply ends in MalformedResponseException,
    /// as does an "*ERR" reply, which SendRequest has already rejected.
    /// </summary>
    public async Task EnterDFUMode()
    {
        var dfuResponse = await SendRequest("*DFU!");
        if (dfuResponse != "*DFU;ADJOSSOS")
        {
            throw new MalformedResponseException("*DFU!", dfuResponse);
        }
        _log.LogDebug("{request} successful executed.", "*DFU!");
    }

    /// <summary>
    /// Matches "_P" followed by exactly two digits at the very end of the string, capturing the
    /// digits.
    /// </summary>
    [GeneratedRegex("_P(\\d{2})$", RegexOptions.Compiled)]
    private static partial Regex ProtocolVersionRegex();

    /// <summary>
    /// Sends two requests in sequence: "*INFO?" for the identity fields, then "*INFOCERT?" for the
    /// signing certificate. A parse error in the first throws before the second is sent. Field 0 is
    /// the echoed tag. Fields 1 and 2 are strings, 3 an int, 4 a date, 5 the model with an optional
    /// version suffix, and 6 a string.
    /// </summary>
    public async Task<(SysInfo, X509Certificate2?)> GetSysInfo()
    {
        var infoResponse = await SendRequest("*INFO?");
        SysInfo info;

        try
        {
            var infoSplit = infoResponse.Split(';');
            // A date that doesn't match yyyy-MM-dd doesn't fail the call; it is logged and
            // replaced by DateOnly.MinValue.
            var check = DateOnly.TryParseExact(infoSplit[4], ProtocolDateFormat, out var dt);
            if (!check)
            {
                _log.LogDebug("{request} returned an invalid date time {invalidDate}.", "*INFO?", infoSplit[4]);
                dt = DateOnly.MinValue;
            }

            // Check if the model number contains a protocol version switch
            var versionString = infoSplit[5];
            var protocolVersion = ProtocolVersions.InitialV0;
            var model = versionString;
            // Example: "XY100_P02" matches with group "02", so the version is (ProtocolVersions)2
            // and the model becomes "XY100". Without a suffix the version stays InitialV0 and the
            // model is the whole field. A field of just "_P02" is matched whole, so the model
            // keeps the full text.
            var pvMatch = ProtocolVersionRegex().Match(versionString);
            if (pvMatch.Success)
            {
                // Casting an int to an enum accepts any number, so the two digits become the
                // version as they are.
                protocolVersion = (ProtocolVersions)int.Parse(pvMatch.Groups[1].Value);
                if (versionString.Length > pvMatch.Length)
                {
                    model = versionString[..^pvMatch.Length];
                }
            }

            info = new SysInfo(infoSplit[1], infoSplit[2], int.Parse(infoSplit[3]), dt, model, protocolVersion, infoSplit[6]);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{request} threw an exception.", "*INFO?");
            throw new MalformedResponseException("*INFO?", infoResponse, ex);
        }

        var certificateResponse = await SendRequest("*INFOCERT?");

        X509Certificate2? signingCertificate = null;
        try
        {
            var infoCertSplit = certificateResponse.Split(';');
            // "EMPTY" means no certificate is stored and yields null. Otherwise the field is
            // base64 that is decoded and loaded as an X509Certificate2.
            if (infoCertSplit[1] != "EMPTY")
            {
                signingCertificate = new X509Certificate2(Convert.FromBase64String(infoCertSplit[1]));
            }
        }
        catch (TimeoutException)
        {
            _log.LogWarning("{request} timed out.", "*INFOCERT?");
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{request} threw an exception.", "*INFOCERT?");
            throw new MalformedResponseException("*INFOCERT?", certificateResponse, ex);
        }

        return (info, signingCertificate);
    }

    /// <summary>
    /// Signs the bytes from GetDataToSign with the certificate's RSA private key, using SHA-256 and
    /// PKCS#1 v1.5 padding, then hands the signature to the overload below. If the certificate has
    /// no RSA private key, ArgumentException is thrown before anything is sent.
    /// </summary>
    public async Task SetSysInfo(SysInfoWritable info, X509Certificate2 signingCertWithKey)
    {
        var rsa = signingCertWithKey.GetRSAPrivateKey() ??
                  throw new ArgumentException("The provided Certificate must include a private key!",
                      nameof(signingCertWithKey));
        var dataToSign = info.GetDataToSign();
        var signature = rsa.SignData(dataToSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        await SetSysInfo(info, signingCertWithKey, signature);
    }

    /// <summary>
    /// Sends two writes in order. First go the fields joined by ';': serial number, hardware
    /// revision, input configuration, QC date as yyyy-MM-dd and the base64 signature. Then goes the
    /// certificate. If the device rejects the first write, the certificate is never sent; if it
    /// rejects the second, the first has already been accepted.
    /// </summary>
    public async Task SetSysInfo(SysInfoWritable info, X509Certificate2 signingCert, byte[] signature)
    {
        var setDataStringBuilder = new StringBuilder("*INFO!;");
        setDataStringBuilder.Append(info.SerialNumber);
        setDataStringBuilder.Append(';');
        setDataStringBuilder.Append(info.HardwareRevision);
        setDataStringBuilder.Append(';');
        setDataStringBuilder.Append(info.InputConfiguration);
        setDataStringBuilder.Append(';');
        setDataStringBuilder.Append($"{info.QCDate:yyyy-MM-dd}");
        setDataStringBuilder.Append(';');
        setDataStringBuilder.Append(Convert.ToBase64String(signature));

        var setDataResponse = await SendRequest(setDataStringBuilder.ToString());
        if (setDataResponse != "*INFO;OK")
        {
            throw new InvalidOperationException("Invalid response from Sensor: " + setDataResponse);
        }
        else
        {
            _log.LogDebug("{request} set successful.", "*INFO!");
        }

        // The value is base64 DER without PEM headers.
        var certBase64 = Convert.ToBase64String(signingCert.Export(X509ContentType.Cert));
        var setCertResponse = await SendRequest("*INFOCERT!;" + certBase64);
        if (setCertResponse != "*INFOCERT;OK")
        {
            throw new InvalidOperationException("Invalid response from Sensor: " + setCertResponse);
        }
        else
        {
            _log.LogDebug("{request} set successful.", "*INFOCERT!");
        }
    }

    /// <summary>
    /// Unlike the other getters, most failures of the first request return (null, null): a timeout,
    /// an "EMPTY" reply, a wrong field count or a bad date. Other exceptions, such as a non-numeric
    /// gain or an "*ERR" reply from SendRequest, are rethrown as MalformedResponseException. The
    /// certificate request is sent only after a calibration was parsed.
    /// </summary>
    public async Task<(LevelCalibration?, X509Certificate2?)> GetLevelCalibration()
    {
        var caliResponse = "";
        LevelCalibration? cali;
        
        try
        {
            caliResponse = await SendRequest("*LEVELCALI?");
            var caliSplit = caliResponse.Split(';');
            // A two-part reply whose field after the echoed tag is "EMPTY" means no calibration is
            // stored.
            if (caliSplit.Length == 2)
            {
                if (caliSplit[1].Equals("EMPTY", StringComparison.OrdinalIgnoreCase))
                {
                    _log.LogDebug("{request} returned empty response (EMPTY).", "*LEVELCALI?");
                    return (null, null);
                }
            }

            // Throw away if response does not contain 7 parts
            if (caliSplit.Length != 7)
            {
                _log.LogDebug("{request} returned invalid response ({nParts} parts instead of 7).", "*LEVELCALI?", caliSplit.Length);
                return (null, null);
            }

            var parsed = DateOnly.TryParseExact(caliSplit[5], ProtocolDateFormat, out var dt);
            if (!parsed)
            {
                _log.LogDebug("{request} returned an invalid date time {invalidDate}.", "*LEVELCALI?", caliSplit[5]);
                return (null, null);
            }
            
            _log.LogDebug("{request} returned a valid result.", "*LEVELCALI?");
            // The gain is parsed with the invariant culture, so "1.25" reads the same on any
            // machine locale. This matches the invariant ToString in SetLevelCalibration.
            cali = new LevelCalibration(decimal.Parse(caliSplit[1], CultureInfo.InvariantCulture), caliSplit[2], caliSplit[3], caliSplit[4], dt);
        }
        catch (TimeoutException)
        {
            _log.LogWarning("{request} timed out.", "*LEVELCALI?");
            return (null, null);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{request} threw an exception.", "*LEVELCALI?");
            throw new MalformedResponseException("*LEVELCALI?", caliResponse, ex);
        }
        
        var certificateResponse = await SendRequest("*LEVELCALICERT?");
        X509Certificate2? signingCertificate = null;
        try
        {
            var caliCertSplit = certificateResponse.Split(';');
            if (caliCertSplit[1] != "EMPTY")
            {
                signingCertificate = new X509Certificate2(Convert.FromBase64String(caliCertSplit[1]));
            }
        }
        catch (TimeoutException)
        {
            _log.LogWarning("{request} timed out.", "*LEVELCALICERT?");
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{request} threw an exception.", "*LEVELCALICERT?");
            throw new MalformedResponseException("*LEVELCALICERT?", certificateResponse, ex);
        }

        return (cali, signingCertificate);
    }

    /// <summary>
    /// Uses the same signing scheme as SetSysInfo: SHA-256 with PKCS#1 v1.5 over GetDataToSign. It
    /// throws ArgumentException when the certificate lacks an RSA private key.
    /// </summary>
    public async Task SetLevelCalibration(LevelCalibration cali, X509Certificate2 signingCertWithKey)
    {
        var rsa = signingCertWithKey.GetRSAPrivateKey() ??
                  throw new ArgumentException("The provided Certificate must include a private key!",
                      nameof(signingCertWithKey));
        var dataToSign = cali.GetDataToSign();
        var signature = rsa.SignData(dataToSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        await SetLevelCalibration(cali, signingCertWithKey, signature);
    }

    /// <summary>
    /// Wire order: gain (invariant culture), capsule type, capsule serial number, calibrated-for,
    /// calibration date as yyyy-MM-dd and base64 signature, followed by a separate certificate
    /// write. The two writes are not atomic, so a rejected certificate leaves the new calibration
    /// already accepted.
    /// </summary>
    public async Task SetLevelCalibration(LevelCalibration cali, X509Certificate2 signingCert, byte[] signature)
    {
        var setDataStringBuilder = new StringBuilder("*LEVELCALI!;");
        setDataStringBuilder.Append(cali.Gain.ToString(CultureInfo.InvariantCulture));
        setDataStringBuilder.Append(';');
        setDataStringBuilder.Append(cali.CapsuleType);
        setDataStringBuilder.Append(';');
        setDataStringBuilder.Append(cali.CapsuleSerialNumber);
        setDataStringBuilder.Append(';');
        setDataStringBuilder.Append(cali.CalibratedFor);
        setDataStringBuilder.Append(';');
        setDataStringBuilder.Append($"{cali.CalibrationDate:yyyy-MM-dd}");
        setDataStringBuilder.Append(';');
        setDataStringBuilder.Append(Convert.ToBase64String(signature));

        var setDataResponse = await SendRequest(setDataStringBuilder.ToString());
        if (setDataResponse != "*LEVELCALI;OK")
        {
            throw new InvalidOperationException("Invalid response from Sensor: " + setDataResponse);
        }
        else
        {
            _log.LogDebug("{request} set successful.", "*LEVELCALI!");
        }

        var certBase64 = Convert.ToBase64String(signingCert.Export(X509ContentType.Cert));
        var setCertResponse = await SendRequest("*LEVELCALICERT!;" + certBase64);
        if (setCertResponse != "*LEVELCALICERT;OK")
        {
            throw new InvalidOperationException("Invalid response from Sensor: " + setCertResponse);
        }
        else
        {
            _log.LogDebug("{request} set successful.", "*LEVELCALICERT!");
        }
    }

    /// <summary>
    /// Example: at 10:15:42.300 the delay is 700 ms, so the request goes out near 10:15:43.000 and
    /// carries "15;43". Only minute and second are sent. If the clock reads exactly .000, the delay
    /// is a full second.
    /// </summary>
    public async Task SyncClock()
    {
        // Delay until the sensor is at the next millisecond ~ start of the next second and send the time
        await Task.Delay(TimeSpan.FromMilliseconds(1000 - DateTime.Now.Millisecond));
        // Adding 1 ms pushes a wake-up just before the boundary, such as .9995, into the next
        // second, so the sent second is the one just starting.
        var nextSecond = DateTime.Now.AddMilliseconds(1);
        var syncRequest = $"*SYNCCLOCK!;{nextSecond.Minute};{nextSecond.Second}";

        var syncResponse = await SendRequest(syncRequest);
        if (syncResponse != "*SYNCCLOCK;OK")
        {
            throw new MalformedResponseException(syncRequest, syncResponse);
        }
        _log.LogDebug("{request} successful executed.", "*SYNCCLOCK!");
    }

    /// <summary>
    /// Parses the field after the first ';' as an EnabledMeasureValues name or number. Anything
    /// unparseable becomes MalformedResponseException carrying the raw reply.
    /// </summary>
    public async Task<EnabledMeasureValues> GetEnabledMeasureValues()
    {
        var valuesResponse = await SendRequest("*VALS?");

        try
        {
            var valuesSplit = valuesResponse.Split(';');
            return (EnabledMeasureValues)Enum.Parse(typeof(EnabledMeasureValues), valuesSplit[1]);
        }
        catch (TimeoutException)
        {
            _log.LogWarning("{request} timed out.", "*VALS?");
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{request} threw an exception.", "*VALS?");
            throw new MalformedResponseException("*VALS?", valuesResponse, ex);
        }
    }

    /// <summary>
    /// Picks the sample gap for the chosen mode before sending: 65 s for I, unlimited for NONE and
    /// 1500 ms otherwise. The field is updated even if the device then rejects the change.
    /// </summary>
    public async Task SetEnabledMeasureValues(EnabledMeasureValues measureValues)
    {
        if (measureValues == EnabledMeasureValues.I)
        {
            _measureValueTimeOut = TimeSpan.FromSeconds(65);
        }
        else if (measureValues == EnabledMeasureValues.NONE)
        {
            _measureValueTimeOut = TimeSpan.MaxValue;
        }
        else
        {
            // F/T modes transmit about once per second
            _measureValueTimeOut = TimeSpan.FromMilliseconds(1500);
        }
        var setValuesResponse = await SendRequest("*VALS!;" + measureValues);
        if (setValuesResponse != "*VALS;OK")
        {
            throw new InvalidOperationException("Invalid response from Sensor: " + setValuesResponse);
        }
        else
        {
            _log.LogDebug("{request} successful executed.", "*VALS!");
        }
    }

    /// <summary>
    /// Each enumeration registers its own queue on its first MoveNextAsync, so several consumers
    /// each get every value, but none sees values produced before its queue was registered. It
    /// polls every 100 ms and ends without throwing on cancellation. The finally block unregisters
    /// the queue when the loop ends or the consumer disposes the enumerator early.
    /// </summary>
    public async IAsyncEnumerable<MeasureValue> GetMeasureData([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var queue = new ConcurrentQueue<MeasureValue>();
        lock (_measureValueQueues)
            _measureValueQueues.Add(queue);

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                MeasureValue? measureValue = null;

                // Poll every 100 ms instead of busy-waiting
                while (!queue.TryDequeue(out measureValue))
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    try
                    {
                        await Task.Delay(100, cancellationToken);
                    }
                    catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }

                if (measureValue is not null)
                {
                    yield return measureValue;
                }
            }
        }
        finally
        {
            lock (_measureValueQueues)
                _measureValueQueues.Remove(queue);
        }
    }

    #region Autonomous data receive

    /// <summary>
    /// Expects 36 fields: tag, decimals at indices 1 to 3, then indices 4 through 34 as an array of
    /// 31 decimals. The timestamp is the host's receive time. A FormatException here is dropped
    /// without a log entry.
    /// </summary>
    private void AutonomousFValueReceived(string line)
    {
        var inParts = line.Split(';');
        if (inParts.Length != 36)
        {
            _log.LogWarning("Unable to read FValue line: {Parts} fields instead of 36, {Length} chars", inParts.Length, line.Length);
            return;
        }

        try
        {
            var fValue = new FValue(
                DateTimeOffset.Now,
                decimal.Parse(inParts[1], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[2], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[3], CultureInfo.InvariantCulture),
                inParts[4..35].Select(p => decimal.Parse(p, CultureInfo.InvariantCulture)).ToArray()
            );

            SendMeasureValue(fValue);
        }
        catch (FormatException)
        {
            // Lines are often cut off when sensor is shut down - ignore
        }
    }

    /// <summary>
    /// Expects 71 fields: tag, state flags as an int at 1, six decimals at 2 to 7, then two
    /// 31-value arrays from indices 8–38 and 39–69. A wrong count logs the whole line.
    /// </summary>
    private void AutonomousTickReceived(string line)
    {
        var inParts = line.Split(';');
        if (inParts.Length != 71)
        {
            _log.LogWarning("Unable to read Tick line: {line}", line);
            return;
        }

        try
        {
            var tick = new Tick(
                DateTimeOffset.Now,
                (StateFlags)int.Parse(inParts[1]),
                decimal.Parse(inParts[2], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[3], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[4], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[5], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[6], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[7], CultureInfo.InvariantCulture),
                inParts[8..39].Select(p => decimal.Parse(p, CultureInfo.InvariantCulture)).ToArray(),
                inParts[39..70].Select(p => decimal.Parse(p, CultureInfo.InvariantCulture)).ToArray()
            );

            SendMeasureValue(tick);
        }
        catch (FormatException fex)
        {
            // Lines are often cut off when sensor is shut down - ignore
            _log.LogWarning(fex, "Unable to read Tick line: {line}", line);
        }
    }

    /// <summary>
    /// Expects 74 fields: tag, an int at 1, flags at 2, six decimals at 3 to 8, two 31-value arrays
    /// from 9–39 and 40–70, ints at 71 and 72, and a base64 signature at 73.
    /// </summary>
    private void AutonomousIntegrationReceived(string line)
    {
        var inParts = line.Split(';');
        if (inParts.Length != 74)
        {
            _log.LogWarning("Unable to read Integration line: {Parts} fields instead of 74, {Length} chars", inParts.Length, line.Length);
            return;
        }

        try
        {
            var signatureBuffer = new byte[512]; // This is definitely larger than needed
            // The signature is decoded into a scratch buffer, then copied into an array of exactly
            // the decoded length. If the base64 is invalid or longer than 512 bytes,
            // TryFromBase64String reports 0 bytes and the interval gets an empty signature instead
            // of an exception.
            Convert.TryFromBase64String(inParts[73], signatureBuffer, out var realSigLength);

            var interval = new Interval(
                DateTimeOffset.Now,
                int.Parse(inParts[1], CultureInfo.InvariantCulture),
                (StateFlags)int.Parse(inParts[2]),
                decimal.Parse(inParts[3], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[4], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[5], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[6], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[7], CultureInfo.InvariantCulture),
                decimal.Parse(inParts[8], CultureInfo.InvariantCulture),
                inParts[9..40].Select(p => decimal.Parse(p, CultureInfo.InvariantCulture)).ToArray(),
                inParts[40..71].Select(p => decimal.Parse(p, CultureInfo.InvariantCulture)).ToArray(),
                int.Parse(inParts[71], CultureInfo.InvariantCulture),
                int.Parse(inParts[72], CultureInfo.InvariantCulture),
                new byte[realSigLength]);

            if (realSigLength > 0)
            {
                Array.Copy(signatureBuffer, interval.Signature, realSigLength);
            }

            SendMeasureValue(interval);
        }
        catch (FormatException fex)
        {
            // Lines are often cut off when sensor is shut down - ignore
            _log.LogWarning(fex, "Unable to read Integration line: {line}", line);
        }
    }

    /// <summary>
    /// Expects 8 fields, the seven after the tag parsed as unsigned ints. A negative or over-large
    /// number raises OverflowException, which is caught along with FormatException.
    /// </summary>
    private void AutonomousDiagnosticsReceived(string line)
    {
        var inParts = line.Split(';');
        if (inParts.Length != 8)
        {
            _log.LogWarning(
                "Unable to read Diagnostics line: {line}",
                line
            );
            return;
        }

        try
        {
            var diag = new Diagnostics(
                DateTimeOffset.Now,
                uint.Parse(inParts[1], CultureInfo.InvariantCulture),
                uint.Parse(inParts[2], CultureInfo.InvariantCulture),
                uint.Parse(inParts[3], CultureInfo.InvariantCulture),
                uint.Parse(inParts[4], CultureInfo.InvariantCulture),
                uint.Parse(inParts[5], CultureInfo.InvariantCulture),
                uint.Parse(inParts[6], CultureInfo.InvariantCulture),
                uint.Parse(inParts[7], CultureInfo.InvariantCulture)
            );

            SendMeasureValue(diag);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            // Lines are often cut off when sensor is shut down - ignore
            _log.LogWarning(ex, "Unable to read Diagnostics line: {line}", line);
        }
    }

    /// <summary>
    /// Iterates over a snapshot taken under the lock that guards Add and Remove, so a consumer that
    /// adds or removes its queue mid-send does not break the enumeration.
    /// </summary>
    private void SendMeasureValue(MeasureValue val)
    {
        ConcurrentQueue<MeasureValue>[] measureValueQueues;
        lock (_measureValueQueues)
            measureValueQueues = _measureValueQueues.ToArray();
        foreach (var measureValueQueue in measureValueQueues)
        {
            measureValueQueue.Enqueue(val);
        }
    }
    #endregion Autonomous data receive

    /// <summary>
    /// Like EnterDFUMode, this requires one exact reply string and throws
    /// MalformedResponseException otherwise.
    /// </summary>
    public async Task ResetDevice()
    {
        var resetResponse = await SendRequest("*RST!");
        if (resetResponse != "*RST;ADJOSSOS")
        {
            throw new MalformedResponseException("*RST!", resetResponse);
        }
        _log.LogDebug("{request} successful executed.", "*RST!");
    }

    #region Sensor certificate

    /// <summary>
    /// Returns null for an "EMPTY" field and otherwise loads the base64 field as a certificate. A
    /// missing field or bad base64 becomes MalformedResponseException.
    /// </summary>
    public async Task<X509Certificate2?> GetSensorCertificate()
    {
        var response = await SendRequest("*SENSORCERT?");

        X509Certificate2? signingCertificate = null;
        try
        {
            var sensorCertSplit = response.Split(';');
            var certString = sensorCertSplit[1];
            if (certString == "EMPTY")
            {
                _log.LogDebug("{request} returned empty response (EMPTY).", "*SENSORCERT?");
                return null;
            }
            signingCertificate = new X509Certificate2(Convert.FromBase64String(certString));
        }
        catch (TimeoutException)
        {
            _log.LogWarning("{request} timed out.", "*SENSORCERT?");
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{request} threw an exception.", "*SENSORCERT?");
            throw new MalformedResponseException("*SENSORCERT?", response, ex);
        }

        return signingCertificate;
    }

    /// <summary>
    /// Requires an RSA private key of 1024 or 2048 bits. The blob sent to the device is the modulus
    /// bytes followed directly by the private exponent bytes, with no lengths or other parameters.
    /// Example: a 2048-bit key gives 256 + 256 = 512 bytes, encoded as 684 base64 characters.
    /// </summary>
    public async Task SetSensorCertificate(X509Certificate2 cert)
    {
        var rsa = cert.GetRSAPrivateKey();
        if (rsa is null)
        {
            throw new InvalidOperationException("The sensor certificate has to contain a private key!");
        }
        if (rsa.KeySize != 1024 && rsa.KeySize != 2048)
        {
            throw new InvalidOperationException("The sensor certificate has to contain a private key with either 1024 or 2048 bits length!");
        }

        // ExportParameters(true) needs an exportable private key and throws CryptographicException
        // otherwise.
        var privParams = rsa.ExportParameters(true);
        var n = privParams.Modulus ?? throw new InvalidOperationException("Unable to decode private key!");
        var d = privParams.D ?? throw new InvalidOperationException("Unable to decode private key!");

        // Concatenate n and d into one blob
        var fullPrivKey = new byte[n.Length + d.Length];
        n.CopyTo(fullPrivKey, 0);
        d.CopyTo(fullPrivKey, n.Length);

        var privKeyBase64 = Convert.ToBase64String(fullPrivKey);
        await SetSensorCertificate(cert, privKeyBase64);
    }

    /// <summary>
    /// The certificate with the public key is sent first and the matching private key second. If
    /// the certificate is rejected, the key is never sent.
    /// </summary>
    public async Task SetSensorCertificate(X509Certificate2 cert, string keyBase64)
    {
        // Set the certificate that contains the public key
        var certBase64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert));
        var setCertResponse = await SendRequest("*SENSORCERT!;" + certBase64);
        if (setCertResponse != "*SENSORCERT;OK")
        {
            throw new InvalidOperationException("Invalid response from Sensor: " + setCertResponse);
        }
        _log.LogDebug("{request} set successful.", "*SENSORCERT!");

        // Set the private key that corresponds to the set public key (see above function)
        var setKeyResponse = await SendRequest("*SENSORKEY!;" + keyBase64);
        if (setKeyResponse != "*SENSORKEY;OK")
        {
            throw new InvalidOperationException("Invalid response from Sensor: " + setKeyResponse);
        }
        _log.LogDebug("{request} set successful.", "*SENSORKEY!");
    }

    #endregion Sensor certificate

    /// <summary>
    /// Reads six numeric fields after the tag. Field 1, in minutes, becomes a TimeSpan. Fields 3
    /// and 4 are divided by 1000, so "3300" becomes 3.3f. The rest pass through as ints.
    /// </summary>
    public async Task<SensorState> GetState()
    {
        var stateResponse = await SendRequest("*STATE?");

        try
        {
            var stateSplit = stateResponse.Split(';');
            return new SensorState(
                TimeSpan.FromMinutes(int.Parse(stateSplit[1])),
                int.Parse(stateSplit[2]),
                int.Parse(stateSplit[3]) / 1000f,
                int.Parse(stateSplit[4]) / 1000f,
                int.Parse(stateSplit[5]),
                int.Parse(stateSplit[6]));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{request} threw an exception.", "*STATE?");
            throw new MalformedResponseException("*STATE?", stateResponse, ex);
        }
    }

    /// <summary>
    /// Accepts only "ON" or "OFF" after trimming. For an unknown value, the
    /// MalformedResponseException thrown in the switch is caught by the general catch below and
    /// wrapped in another MalformedResponseException.
    /// </summary>
    public async Task<bool> GetWeatherProtectionCompensationFilterState()
    {
        var response = await SendRequest("*WPFILTER?");
        try
        {
            var result = response.Split(';')[1].Trim() switch
            {
                "ON" => true,
                "OFF" => false,
                _ => throw new MalformedResponseException("*WPFILTER?", response)
            };
            _log.LogDebug("{request} returned a valid result.", "*WPFILTER?");
            return result;
        }
        catch (TimeoutException)
        {
            _log.LogWarning("{request} timed out.", "*WPFILTER?");
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{request} threw an exception.", "*WPFILTER?");
            throw new MalformedResponseException("*WPFILTER?", response, ex);
        }
    }
    
    public async Task SetWeatherProtectionCompensationFilterState(bool enabled)
    {
        var response = await SendRequest("*WPFILTER!;" + (enabled ? "ON" : "OFF"));
        if (response != "*WPFILTER;OK")
        {
            throw new InvalidOperationException("Invalid response from Sensor: " + response);
        }
        else
        {
            _log.LogDebug("{request} set successful.", "*WPFILTER!");
        }
    }
    
    /// <summary>
    /// Maps the device tokens "V1_OEM", "V2_W1" and "OFF" to WPFilterModes. Unknown tokens are
    /// wrapped the same way as in the filter-state getter.
    /// </summary>
    public async Task<WPFilterModes> GetWeatherProtectionCompensationFilterMode()
    {
        var response = await SendRequest("*WPFILTERMODE?");
        try
        {
            var result = response.Split(';')[1].Trim() switch
            {
                "V1_OEM" => WPFilterModes.ON_V1_OEM,
                "V2_W1" => WPFilterModes.ON_V2_W1,
                "OFF" => WPFilterModes.OFF,
                _ => throw new MalformedResponseException("*WPFILTERMODE?", response)
            };
            _log.LogDebug("{request} returned a valid result.", "*WPFILTERMODE?");
            return result;
        }
        catch (TimeoutException)
        {
            _log.LogWarning("{request} timed out.", "*WPFILTERMODE?");
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{request} threw an exception.", "*WPFILTERMODE?");
            throw new MalformedResponseException("*WPFILTERMODE?", response, ex);
        }
    }

    /// <summary>
    /// Reverses the getter's mapping. An enum value outside the three known members throws
    /// ArgumentOutOfRangeException before anything is sent.
    /// </summary>
    public async Task SetWeatherProtectionCompensationFilterMode(WPFilterModes mode)
    {
        var modeString = mode switch
        {
            WPFilterModes.OFF => "OFF",
            WPFilterModes.ON_V1_OEM => "V1_OEM",
            WPFilterModes.ON_V2_W1 => "V2_W1",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        };
        
        var response = await SendRequest("*WPFILTERMODE!;" + modeString);
        if (response != "*WPFILTERMODE;OK")
        {
            throw new InvalidOperationException("Invalid response from Sensor: " + response);
        }
        else
        {
            _log.LogDebug("{request} set successful.", "*WPFILTERMODE!");
        }
    }

    /// <summary>
    /// Shuts down in a fixed order: flag new requests to fail, fail the waiting request and free
    /// its slot, then close the stream to unblock the read thread and wait for it. Only then is the
    /// queue completed so the parse thread drains and exits, and the queue and port are disposed
    /// last. Completing after the read thread stops keeps Add from running after CompleteAdding
    /// unless that thread outlived its join. A second call throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (IsDisposed)
        {
            throw new ObjectDisposedException(nameof(SensorConnection));
        }

        // Signal shutdown so new requests fail fast and the read loop exits
        _disposing = true;
        _readThreadShouldBeRunning = false;
        if (_pendingRequestTcs is not null)
        {
            _pendingRequestTcs.TrySetException(new ObjectDisposedException("Connection disposed while awaiting response!"));
        }

        // A request failed above then finds a count of one in SendRequest's catch and doesn't
        // release again, so the count stays at most one.
        if (_pendingRequestSema.CurrentCount < 1)
        {
            _pendingRequestSema.Release();
        }

        // Closing the port makes a blocking Read() return on the read thread.
        try
        {
            // Closing BaseStream is what interrupts the blocking BaseStream.Read. If that fails,
            // closing the whole SerialPort is tried instead.
            _port.BaseStream.Close();
        }
        catch
        {
            try { _port.Close(); } catch { /* Ignore */ }
        }

        // Disposal goes on either way. Both threads are background threads, so they don't keep the
        // process alive.
        if (!_readThread.Join(2000))
        {
            _log.LogWarning("Read thread did not exit within 2 seconds — continuing disposal");
        }

        // Let the parse thread drain the remaining queued lines and exit
        _autonomousLines.CompleteAdding();
        if (!_parseThread.Join(2000))
        {
            _log.LogWarning("Parse thread did not exit within 2 seconds — continuing disposal");
        }

        // Runs after the parse thread's join. If that thread is still running, its consuming
        // enumeration can throw ObjectDisposedException, which ParseLoop catches.
        _autonomousLines.Dispose();
        _port.Dispose();
        IsDisposed = true;
    }
}
