namespace TorvaVia.App.Windows;

using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorvaVia.Core;

internal class WinFormsFileExporter : IFileExporter
{
  public async Task Export(Stream stream, string fileName)
  {
    // Ask user about saving location
    var main = Application.OpenForms.Cast<Form>().First();

    // Ensure we are running on main WinForms thread
    var chosen = new TaskCompletionSource<string?>();
    // The dialog is shown on the UI thread through BeginInvoke while the caller awaits the result.
    main.BeginInvoke(() =>
    {
      using SaveFileDialog dialog = new() { FileName = fileName };
      chosen.SetResult(dialog.ShowDialog(main) == DialogResult.OK ? dialog.FileName : null);
    });

    // Do actual export:
    var result = await chosen.Task;
    // Null means the user cancelled and nothing is written.
    if (result == null) return;
    // File.Create overwrites an existing file at the chosen path.
    await using var output = File.Create(result);
    await stream.CopyToAsync(output);
  }
}
