/*
 * Runs an action through a registered wrapper when one exists, otherwise directly; each Register
 * replaces the previous wrapper.
 */
namespace TorvaVia.Core.Meter;

public class SensorPreviewGate
{
    Func<Func<Task>, Task>? _withoutPreview;

    public void Register(Func<Func<Task>, Task> withoutPreview)
    {
        _withoutPreview = withoutPreview;
    }

    public Task WithoutPreview(Func<Task> action)
    {
        return _withoutPreview?.Invoke(action) ?? action();
    }
}
