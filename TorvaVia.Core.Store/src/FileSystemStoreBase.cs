/*
 * Base for stores that keep one JSON document per file, all sharing one FileSystemProxy. Reads use
 * the unlocked path, and writes take the global lock and go through the temp-file helper.
 */
using System.IO.Abstractions;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TorvaVia.Core.Store;

internal abstract class FileSystemStoreBase
{
    protected readonly FileSystemProxy FileSystem;
    private readonly ILogger<FileSystemStoreBase> _log;

    protected const string MetadataFileName = "metadata.json";
    /// <summary>
    /// Each * matches any run of characters, so this pattern matches any name with at least four
    /// hyphens, which covers the text form of a Guid.
    /// </summary>
    protected const string GuidSearchPattern = "*-*-*-*-*";

    protected FileSystemStoreBase(IFileSystem fileSystem, ILoggerFactory loggerFactory)
    {
        FileSystem = new FileSystemProxy(fileSystem, loggerFactory.CreateLogger<FileSystemProxy>());
        _log = loggerFactory.CreateLogger<FileSystemStoreBase>();
    }

    protected async Task<T> ReadFromJsonFile<T>(string jsonFilePath)
    {
        _log.LogTrace("Start reading from JSON file: {Path}", jsonFilePath);
        var json = await FileSystem.AccessFileSystem(
            async fs => await fs.File.ReadAllTextAsync(jsonFilePath));
        _log.LogTrace("End reading from JSON file: {Path}", jsonFilePath);
        // Deserialize yields null for the JSON literal null, and that case is turned into an
        // exception here. Malformed JSON throws JsonException straight to the caller.
        var result = JsonSerializer.Deserialize<T>(json);
        if (result == null)
        {
            throw new InvalidOperationException(FailedToDeserializeMessage(jsonFilePath));
        }

        return result;
    }

    protected async Task WriteToJsonFile<T>(string jsonFilePath, T content)
    {
        // The content is serialized before the lock is taken, so the lock is held only for the
        // write.
        var json = JsonSerializer.Serialize(content);
        _log.LogTrace("Start writing to JSON file: {Path}", jsonFilePath);
        await FileSystem.LockAccessFileSystem(
            async fs => { await fs.File.WriteAllTextAsyncViaTempFile(jsonFilePath, json); });
        _log.LogTrace("Done writing to JSON file: {Path}", jsonFilePath);
    }

    private static string FailedToDeserializeMessage(string path)
        => $"Failed to deserialize file '{path}'";
}
