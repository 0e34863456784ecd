using System.IO.Abstractions;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TorvaVia.Core.Store;

/// <summary>
/// Keeps the whole list of TDomain records as one JSON array in a single file. Every operation
/// reads the full file and writes the full list back; edits hold one lock from the read to the
/// write, so two concurrent edits do not overwrite each other.
/// </summary>
internal abstract class JsonFileStore<TDomain, TFileSystem>
{
    private readonly FileSystemProxy _fileSystem;
    private readonly string _appDataDirectory;
    private readonly string _filePath;
    private readonly ILogger<JsonFileStore<TDomain, TFileSystem>> _log;

    /// <summary>
    /// Static, so every instance of a store type shares it: an edit reads, changes and rewrites
    /// the whole file, and parallel edits would otherwise overwrite each other's changes.
    /// </summary>
    private static readonly SemaphoreSlim _editSemaphore = new(1, 1);

    public abstract TDomain ToDomain(TFileSystem item);
    public abstract TFileSystem FromDomain(TDomain item);
    public abstract Guid GetIdentifier(TDomain item);

    public JsonFileStore(IFileSystem fileSystem, string fileName, ILoggerFactory loggerFactory)
    {
        _fileSystem = new FileSystemProxy(fileSystem, loggerFactory.CreateLogger<FileSystemProxy>());
        _log = loggerFactory.CreateLogger<JsonFileStore<TDomain, TFileSystem>>();
        _appDataDirectory = FileSystemPaths.TorvaViaAppDataBasePath;
        // If fileName is absolute, Path.Combine returns it unchanged and the base directory is
        // ignored.
        _filePath = Path.Combine(_appDataDirectory, fileName);
    }

    public async Task<List<TDomain>> GetAll()
    {
        return await ReadFromDisk();
    }

    /// <summary>
    /// A JsonException that escapes ReadFromDisk is logged and turned into an empty list; other
    /// exceptions propagate.
    /// </summary>
    public async Task<List<TDomain>> GetAllOrEmpty()
    {
        try
        {
            return await ReadFromDisk();
        }
        catch (JsonException e)
        {
            _log.LogError(e, "Unable to deserialize " + _filePath + ", return empty list");
            return new List<TDomain>();
        }
    }

    public async Task<TDomain?> Get(Guid id)
    {
        var storedItems = await ReadFromDisk();
        // Yields default, which is null for reference types, when no record has the id.
        return storedItems.FirstOrDefault(item => GetIdentifier(item) == id);
    }

    public async Task Create(TDomain item)
    {
        await _editSemaphore.WaitAsync();
        try
        {
            var storedItems = await ReadFromDisk();
            var newItemIdentifier = GetIdentifier(item);
            // A duplicate id throws before anything is written, so the file keeps its previous
            // content.
            if (storedItems.Any(storedItem => GetIdentifier(storedItem) == newItemIdentifier))
            {
                throw new ArgumentException($"There is already a {typeof(TDomain)} with the id '{newItemIdentifier}'");
            }

            storedItems.Add(item);
            await WriteToDisk(storedItems);
        }
        finally
        {
            _editSemaphore.Release();
        }
    }

    public async Task Update(TDomain item)
    {
        await _editSemaphore.WaitAsync();
        try
        {
            var storedItems = await ReadFromDisk();
            var updateItemIdentifier = GetIdentifier(item);
            var storedItem =
                storedItems.FirstOrDefault(storedItem => GetIdentifier(storedItem) == updateItemIdentifier);
            if (storedItem == null)
            {
                throw new ArgumentException(
                    $"The {typeof(TDomain)} with id '{updateItemIdentifier}' was not found on disk.");
            }

            // Removing and then appending moves the changed record to the end: updating A in [A,
            // B, C] writes [B, C, A].
            storedItems.Remove(storedItem);
            storedItems.Add(item);
            await WriteToDisk(storedItems);
        }
        finally
        {
            _editSemaphore.Release();
        }
    }

    public async Task Upsert(TDomain item)
    {
        await _editSemaphore.WaitAsync();
        try
        {
            var storedItems = await ReadFromDisk();
            var updateItemIdentifier = GetIdentifier(item);
            var storedItem =
                storedItems.FirstOrDefault(storedItem => GetIdentifier(storedItem) == updateItemIdentifier);
            if (storedItem != null)
            {
                storedItems.Remove(storedItem);
            }

            // In both cases the item ends up last, the same ordering as Update.
            storedItems.Add(item);
            await WriteToDisk(storedItems);
        }
        finally
        {
            _editSemaphore.Release();
        }
    }

    public async Task Delete(Guid id, bool throwIfNotFound = true)
    {
        await _editSemaphore.WaitAsync();
        try
        {
            var storedItems = await ReadFromDisk();
            var storedItem = storedItems.FirstOrDefault(storedItem => GetIdentifier(storedItem) == id);
            if (storedItem == null)
            {
                // With throwIfNotFound false, a missing id returns without rewriting the file.
                if (throwIfNotFound)
                {
                    throw new ArgumentException($"The {typeof(TDomain)} with id '{id}' does not exist");
                }

                return;
            }

            storedItems.Remove(storedItem);
            await WriteToDisk(storedItems);
        }
        finally
        {
            _editSemaphore.Release();
        }
    }

    public async Task DeleteAll()
    {
        await _editSemaphore.WaitAsync();
        try
        {
            // Reading first still runs the file creation and corruption handling before the list
            // is emptied and written back as an empty array.
            var storedItems = await ReadFromDisk();
            storedItems.Clear();
            await WriteToDisk(storedItems);
        }
        finally
        {
            _editSemaphore.Release();
        }
    }

    private async Task WriteToDisk(List<TDomain> domainItems)
    {
        await EnsureFile();
        // Select is lazy, so FromDomain runs while the serializer enumerates the sequence.
        var fileSystemItems = domainItems.Select(FromDomain);
        var json = JsonSerializer.Serialize(fileSystemItems);
        await _fileSystem.LockAccessFileSystem(async fs => { await fs.File.WriteAllTextAsyncViaTempFile(_filePath, json); });
    }

    private async Task<List<TDomain>> ReadFromDisk()
    {
        await EnsureFile();
        // This read takes no lock, so it can run while another proxy holds the lock for a write.
        var json = await _fileSystem.AccessFileSystem(async fs => await fs.File.ReadAllTextAsync(_filePath));
        List<TFileSystem>? fileSystemItems = null;
        try
        {
            fileSystemItems = JsonSerializer.Deserialize<List<TFileSystem>>(json);
        }
        catch (JsonException e)
        {
            // The HH format is a 24-hour clock, so two corruptions 12 hours apart on the same day
            // get different names.
            var corruptedFileName =
                $"{Path.GetFileNameWithoutExtension(_filePath)}_corrupted_{DateTime.Now:yyyy-MM-dd_HHmmss}{Path.GetExtension(_filePath)}";
            // GetDirectoryName returns null for a root path, and the empty fallback makes
            // Path.Combine return just the new file name.
            var directoryName = Path.GetDirectoryName(_filePath) ?? "";
            var corruptedFilePath = Path.Combine(directoryName, corruptedFileName);
            _log.LogError(e,
                "Error while deserializing JSON from {FilePath}, moving to {corruptedFilePath}",
                _filePath,
                corruptedFilePath);
            // The bad file is moved aside under the lock and then recreated as an empty array. The
            // next read finds an empty array, and the broken content stays on disk under the new
            // name.
            await _fileSystem.LockAccessFileSystem(fs => { fs.File.Move(_filePath, corruptedFilePath); });
            await EnsureFile();
        }

        // The JSON literal null and the corruption path both leave this null, and either one
        // produces an empty list.
        if (fileSystemItems == null)
        {
            return new List<TDomain>();
        }

        return fileSystemItems.Select(ToDomain).ToList();
    }

    private async Task EnsureFile()
    {
        // The existence check runs without the lock, so two callers can both find the file missing.
        // File.Create truncates, so the check is repeated under the lock before creating.
        var isFilePresent = _fileSystem.AccessFileSystem(fs => fs.File.Exists(_filePath));

        // A file that already exists needs no lock.
        if (isFilePresent)
        {
            return;
        }

        await _fileSystem.LockAccessFileSystem(async fs =>
        {
            if (fs.File.Exists(_filePath)) return;
            // File.Create throws if the app data directory is missing. The await using disposes
            // the stream before the lambda ends, so the handle is closed before the lock is
            // released.
            await using var stream = fs.File.Create(_filePath);
            // The new file holds an empty array, so it deserializes to an empty list instead of
            // failing.
            var json = "[]";
            await stream.WriteAsync(Encoding.UTF8.GetBytes(json));
            await stream.FlushAsync();
        });
    }
}
