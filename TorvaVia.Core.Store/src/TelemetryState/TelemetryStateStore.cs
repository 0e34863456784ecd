/*
 * Stores one PersistedTelemetryState as JSON in the app data base path and reads it back.
 * LoadState never throws. A missing file, a file that deserializes to null, unparsable JSON or any
 * other failure all give a new state with counter 0 and an empty entry list. SaveState creates the
 * directory if needed and overwrites the whole file.
 */
using System.IO.Abstractions;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelroLix;
using TorvaVia.Core.Telemetry;

namespace TorvaVia.Core.Store.TelemetryState;

internal class TelemetryStateStore : ITelemetryStateStore
{
    private readonly IFileSystem _fs;
    private readonly ILogger<TelemetryStateStore> _log;
    private readonly string _basePath;
    private const string _stateFileName = "telemetry-state.json";

    public TelemetryStateStore(IFileSystem fs, ILogger<TelemetryStateStore> log)
    {
        _fs = fs;
        _log = log;
        _basePath = FileSystemPaths.TorvaViaAppDataBasePath;
    }

    /// <summary>
    /// Unparsable JSON goes to the inner catch, which moves the file aside. The outer catch handles
    /// a failed read or a failed move. After a failed move the file stays in place, so the next
    /// load reads it again.
    /// </summary>
    public PersistedTelemetryState LoadState()
    {
        try
        {
            var filePath = _fs.Path.Combine(_basePath, _stateFileName);
            if (_fs.File.Exists(filePath))
            {
                try
                {
                    var content = _fs.File.ReadAllText(filePath);
                    var state = JsonSerializer.Deserialize<PersistedTelemetryState>(content);
                    // A file holding the JSON literal null deserializes to null; it is not
                    // renamed, and the code falls through to the new state.
                    if (state != null)
                    {
                        return state;
                    }
                }
                catch (JsonException)
                {
                    // The corrupt file is renamed aside rather than deleted, so its content stays
                    // available and the next save writes a new file. The HH pattern is a 24-hour
                    // clock, so names from the same time in the morning and evening differ.
                    var corruptedFilename =
                        $"{Path.GetFileNameWithoutExtension(_stateFileName)}_corrupted_{DateTime.Now:yyyy-MM-dd_HHmmss}{Path.GetExtension(_stateFileName)}";
                    var corruptedFilepath = _fs.Path.Combine(_basePath, corruptedFilename);
                    _fs.File.Move(filePath, corruptedFilepath);
                    _log.LogWarning("Telemetry state file is corrupted, returning new state");
                }
                
            }
        }
        catch (Exception e)
        {
            _log.LogError(e, "Unable to load telemetry state from file");
        }

        return new PersistedTelemetryState(0, new List<TelemetryEntry>());
    }

    public async Task SaveState(PersistedTelemetryState state)
    {
        if (!_fs.Directory.Exists(_basePath))
        {
            _fs.Directory.CreateDirectory(_basePath);
        }

        var stateFilePath = _fs.Path.Combine(_basePath, _stateFileName);
        // The state is written in one WriteAllTextAsync call, which replaces any existing file
        // instead of appending to it.
        var stateContent = JsonSerializer.Serialize(state);
        await _fs.File.WriteAllTextAsync(stateFilePath, stateContent);
    }
}
