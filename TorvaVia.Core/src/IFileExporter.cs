/*
 * Writes a given stream out under the given file name.
 */
namespace TorvaVia.Core;

public interface IFileExporter
{
    Task Export(Stream stream, string fileName);
}
