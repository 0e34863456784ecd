/*
 * Keeps up to 200 telemetry entries in arrival order, each stamped with a rising id, and raises
 * EntryAdded with that id after each Add. Add, ResetToState, TryDequeue and overflow trimming hold
 * one lock. Count, Take, TryPeek and ToList read the current queue without it.
 */
using System.Collections.Concurrent;
using PelroLix;

namespace TorvaVia.Core.Telemetry;

public class TelemetryBuffer
{
    private const int _logBufferCapacity = 200;

    public event EventHandler<ulong>? EntryAdded;

    private ulong _currentLogId = 0;

    private ConcurrentQueue<TelemetryEntry> _buffer = new();
    public int Count => _buffer.Count;

    private readonly object _lock = new();

    internal void ResetToState(IEnumerable<TelemetryEntry> initialState)
    {
        lock (_lock)
        {
            _buffer = new ConcurrentQueue<TelemetryEntry>(initialState);
            // Numbering resumes after the largest restored id; for example, restored ids 3, 4 and
            // 9 make the next Add use 10.
            _currentLogId = _buffer.IsEmpty ? 0 : _buffer.Max(e => e.Id) + 1;
        }
    }


    public void Add(TelemetryPayload payload)
    {
        ulong logId;
        lock (_lock)
        {
            logId = _currentLogId++;
            _buffer.Enqueue(new TelemetryEntry(logId, payload));

            if (_buffer.Count > _logBufferCapacity)
            {
                DropOne();
            }
        }

        EntryAdded?.Invoke(this, logId);
    }

    private void DropOne()
    {
        var list = _buffer.ToList();
        // Drops the first entry that is not a log at Warning level or above. If every entry is
        // such a log, index 0 goes.
        var drop = list.FindIndex(e => e.Payload is not TelemetryLog log || log.LogLevel < TelemetryLogLevel.Warning);
        list.RemoveAt(drop >= 0 ? drop : 0);
        _buffer = new ConcurrentQueue<TelemetryEntry>(list);
    }

    public IEnumerable<TelemetryEntry> Take(int n)
    {
        return _buffer.Take(n);
    }

    public bool TryPeek(out TelemetryEntry? entry)
    {
        return _buffer.TryPeek(out entry);
    }

    public bool TryDequeue(out TelemetryEntry? entry)
    {
        lock (_lock)
        {
            return _buffer.TryDequeue(out entry);
        }
    }

    public List<TelemetryEntry> ToList()
    {
        return _buffer.ToList();
    }
}
