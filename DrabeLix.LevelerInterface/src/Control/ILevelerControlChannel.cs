namespace DrabeLix.LevelerInterface.Control;

/// <summary>
/// The abstraction boundary for which connection owns leveling control. Both a USB serial channel
/// and a network control channel implement this, so code that drives the leveler (the UI, headless
/// tasks, presets) is written once against it rather than against a concrete transport.
///
/// The two transports differ on the wire, so they're folded here rather than papered over:
/// response framing, how a command is shaped (one TLV byte vs an HTTP path+query), how events
/// (LevelChanged) arrive (inline serial vs an SSE side channel the network impl also manages), and
/// what the controlling handshake looks like (POST /control/usb vs /control/network). What's unified
/// is the whole-interface contract: who owns control, one request/response, discovering levels, and
/// releasing control.
/// </summary>
public interface ILevelerControlChannel : IAsyncDisposable
{
    /// <summary>
    /// Which transport this channel is. Useful for UI or diagnostics ("driving over network"), but
    /// callers should rely on the rest of the interface rather than switching on it.
    /// </summary>
    LevelerChannelKind Kind { get; }

    /// <summary>
    /// Human-readable source identifier (serial port name, or host:port for the network). Both
    /// transports have one and the UI shows it to the person running the leveler, so it's part of
    /// the contract rather than a type-specific detail.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Sends a command and returns the result, or null on timeout.
    /// </summary>
    Task<LevelerExchangeResult>? Exchange(LevelerCommand command, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the current per-bin attenuation. The transport differs underneath (GET_LEVELS over
    /// USB, GET /levels) but the request and result are the same, so it lives here.
    /// </summary>
    Task<LevelReading> ReadLevels(CancellationToken cancellationToken = default);

    /// <summary>
    /// Release control back to the device so metering resumes on the other interfaces. This MUST be
    /// called when the channel is no longer in use: USB reports control as a side effect of every
    /// GET_LEVELS, and the network has to release explicitly. Each impl encodes its own release.
    /// </summary>
    Task Release(CancellationToken cancellationToken = default);
}
