using System.IO.Abstractions;
using System.Text;

namespace TorvaVia.Core.Store;

internal static class FileSystemExtensions
{
    /// <summary>
    /// Creates the directory only when it is missing, so calling it repeatedly does no harm.
    /// </summary>
    public static void Ensure(this IDirectory directory, string path)
    {
        if (!directory.Exists(path))
        {
            directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Writes with Encoding.Default; pass an encoding explicitly when the file format needs one.
    /// </summary>
    public static Task WriteAllTextAsyncViaTempFile(this IFile file, string path, string content)
    {
        return file.WriteAllTextAsyncViaTempFile(path, content, Encoding.Default);
    }

    /// <summary>
    /// The content is written in full to a temporary sibling file first, so a failed write leaves
    /// the target file as it was.
    /// </summary>
    public static async Task WriteAllTextAsyncViaTempFile(
        this IFile file,
        string path,
        string content,
        Encoding encoding
    )
    {
        // A random six-character suffix keeps concurrent writes to the same path from sharing one
        // temp file.
        string tempFileName = $"{path}.{GetRandomSuffix()}.tmp";
        await file.WriteAllTextAsync(tempFileName, content, encoding);

        // If the file exists, use Move with overwrite. Otherwise, use Move
        if (file.Exists(path))
        {
            // Overwriting move replaces the existing target in one step, so a reader that does not
            // take the lock sees the old or the new file, never a partly copied one.
            file.Move(tempFileName, path, true);
            return;
        }

        // No target yet, so the temp file is renamed into place.
        file.Move(tempFileName, path);
    }

    /// <summary>
    /// 36 possible characters over 6 positions gives about 2.2 billion suffixes.
    /// </summary>
    private static string GetRandomSuffix()
    {
        return new string(
            Enumerable
                .Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 6)
                .Select(s => s[Random.Shared.Next(s.Length)])
                .ToArray()
        );
    }
}
