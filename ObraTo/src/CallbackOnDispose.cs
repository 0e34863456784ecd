/*
 * Runs the given action on every Dispose call; a null action makes Dispose do nothing.
 */
namespace ObraTo;

public class CallbackOnDispose : IDisposable
{
    private readonly Action _disposeAction;

    public CallbackOnDispose(Action disposeAction)
    {
        _disposeAction = disposeAction;
    }

    public void Dispose()
    {
        _disposeAction?.Invoke();
    }
}
