/*
 * Tracks the event origin for the current async flow as a stack of nested scopes. Begin pushes a
 * scope that remembers the one it replaced, and Dispose restores that outer scope.
 */
using PelroLix;

namespace TorvaVia.Core;

public sealed class EventOriginScope : IDisposable
{
    private static readonly AsyncLocal<EventOriginScope?> _current =
        new AsyncLocal<EventOriginScope?>();

    private readonly EventOriginScope? _outer;
    private readonly EventOrigin _origin;
    private bool _active = true;

    private EventOriginScope(EventOrigin origin)
    {
        _outer = _current.Value;
        _origin = origin;

        _current.Value = this;
    }

    public static EventOrigin? Current
    {
        get
        {
            var scope = _current.Value;
            // A scope seen after its Dispose, such as from a flow that captured it earlier, yields
            // null.
            return scope is { _active: true } ? scope._origin : null;
        }
    }

    public static EventOriginScope Begin(EventOrigin origin)
        => new EventOriginScope(origin);

    public void Dispose()
    {
        _active = false;
        _current.Value = _outer;
    }
}
