// Stand-in for the Photino.NET native window (PhotinoWindow and its dialog enums), used on
// Linux where Photino's native library cannot load. Only the members the macOS host (TorvaVia.App.MacOS)
// calls: there is no window; Load writes the address to stdout, WaitForClose blocks until
// Close, ShowMessage writes to stdout, and the save dialog answers the path in the
// PHOTINO_SAVE_FILE_PATH environment variable (unset or empty = cancelled).
namespace Photino.NET;

public enum PhotinoDialogButtons { Ok }

public enum PhotinoDialogIcon { Info }

public class PhotinoWindow
{
    private readonly ManualResetEventSlim _closed = new(false);
    private string _title = string.Empty;

    public PhotinoWindow SetTitle(string title)
    {
        _title = title;
        return this;
    }

    public PhotinoWindow SetUseOsDefaultSize(bool useOsDefaultSize) => this;

    public PhotinoWindow SetSize(int width, int height) => this;

    public PhotinoWindow Center() => this;

    public PhotinoWindow Load(Uri uri)
    {
        Console.WriteLine($"[{_title}] window loads {uri}");
        return this;
    }

    /// <summary>Runs the action at once: the stand-in has no UI thread to marshal to.</summary>
    public void Invoke(Action action) => action();

    public void Close()
    {
        Console.WriteLine($"[{_title}] window closed");
        _closed.Set();
    }

    public void WaitForClose() => _closed.Wait();

    public void ShowMessage(string title, string text, PhotinoDialogButtons buttons = PhotinoDialogButtons.Ok, PhotinoDialogIcon icon = PhotinoDialogIcon.Info)
        => Console.WriteLine($"[{_title}] message {icon} '{title}': {text}");

    public Task<string?> ShowSaveFileAsync(string title = "Save file", string? defaultPath = null, (string Name, string[] Extensions)[]? filters = null)
    {
        var path = Environment.GetEnvironmentVariable("PHOTINO_SAVE_FILE_PATH");
        Console.WriteLine($"[{_title}] save dialog '{title}' ({defaultPath}): {(string.IsNullOrEmpty(path) ? "cancelled" : path)}");
        return Task.FromResult(string.IsNullOrEmpty(path) ? null : path);
    }
}
