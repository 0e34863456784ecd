/*
 * Saves a stream to a file the user picks in the Photino window's native save dialog, which
 * proposes the given file name on the desktop.
 */
using Photino.NET;
using TorvaVia.Core;

namespace TorvaVia.App.MacOS;

internal class PhotinoFileExporter : IFileExporter
{
    private readonly PhotinoWindow _window;

    public PhotinoFileExporter(PhotinoWindow window)
    {
        _window = window;
    }

    public async Task Export(Stream stream, string fileName)
    {
        // For "report.csv" the filter is ("CSV", ["*.csv"]); a name without an extension gives no
        // filter.
        var ext = Path.GetExtension(fileName).TrimStart('.');
        var filter = string.IsNullOrEmpty(ext)
            ? null
            : new[] { (ext.ToUpperInvariant(), new[] { "*." + ext }) };

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var path = await _window.ShowSaveFileAsync("Choose file", Path.Combine(desktop, fileName), filter);
        // A cancelled dialog gives no path, so nothing is written.
        if (string.IsNullOrEmpty(path)) return;

        await using var file = File.Create(path);
        await stream.CopyToAsync(file);
    }
}
