/*
 * Wraps an injected IFileSystem so callers reach it through a delegate, either directly or under
 * one process-wide lock. The semaphore is static, so every proxy instance queues on the same lock,
 * including proxies owned by different stores. Each locked overload awaits the semaphore, runs the
 * workload against the wrapped file system and releases it in finally, so a workload that throws
 * still frees the lock. Tracing records which frames asked for access and how long a locked caller
 * waited.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;

namespace TorvaVia.Core.Store;

internal class FileSystemProxy(IFileSystem fileSystem, ILogger<FileSystemProxy> log)
{
    private readonly IFileSystem _fileSystem = fileSystem;
    private readonly ILogger<FileSystemProxy> _log = log;

    /// <summary>
    /// Runs the workload without the lock. When the workload is an async lambda, T is the task
    /// itself, so the call returns once the task has started and its I/O can overlap a locked
    /// write.
    /// </summary>
    public T AccessFileSystem<T>(Func<IFileSystem, T> workload)
    {
        if (_log.IsEnabled(LogLevel.Trace))
        {
            _log.LogTrace("Not locked access: {Caller}", GetRelevantFramesForLog());
        }

        return workload(_fileSystem);
    }

    /// <summary>
    /// SemaphoreSlim is not reentrant, so a workload that calls any LockAccessFileSystem overload
    /// again waits on itself forever.
    /// </summary>
    private static readonly SemaphoreSlim _fileSystemSemaphore = new(initialCount: 1, maxCount: 1);

    public async Task<T> LockAccessFileSystem<T>(Func<IFileSystem, Task<T>> workload)
    {
        await AwaitSemaphoreWithLogging();

        try
        {
            return await workload(_fileSystem);
        }
        finally
        {
            _fileSystemSemaphore.Release();
        }
    }


    public async Task LockAccessFileSystem(Func<IFileSystem, Task> workload)
    {
        await AwaitSemaphoreWithLogging();

        try
        {
            await workload(_fileSystem);
        }
        finally
        {
            _fileSystemSemaphore.Release();
        }
    }

    public async Task<T> LockAccessFileSystem<T>(Func<IFileSystem, T> workload)
    {
        await AwaitSemaphoreWithLogging();

        try
        {
            return workload(_fileSystem);
        }
        finally
        {
            _fileSystemSemaphore.Release();
        }
    }

    public async Task LockAccessFileSystem(Action<IFileSystem> workload)
    {
        await AwaitSemaphoreWithLogging();

        try
        {
            workload(_fileSystem);
        }
        finally
        {
            _fileSystemSemaphore.Release();
        }
    }

    private async Task AwaitSemaphoreWithLogging()
    {
        Stopwatch? sw = null;
        // The stopwatch is created only when Debug logging is on, so the default path does no
        // timing work.
        if (_log.IsEnabled(LogLevel.Debug))
        {
            sw = new Stopwatch();
            sw.Start();
        }

        await _fileSystemSemaphore.WaitAsync();

        if (sw != null)
        {
            sw.Stop();
            _log.LogTrace("Locked access (waited {Elapsed}): {Caller}", sw.Elapsed, GetRelevantFramesForLog());
        }
    }

    /// <summary>
    /// Skip(2) drops the first two lines of the trace, and [3..] strips the leading "at " after
    /// trimming. Only frames starting with "Fenledex" are kept; with none left, the result is
    /// "&lt;unknown&gt;".
    /// </summary>
    private static string GetRelevantFramesForLog()
    {
        var stackTraceLines = Environment.StackTrace
            .Split(Environment.NewLine)
            .Skip(2)
            .Select(s => s.TrimStart()[3..]) // remove "at "
            .Where(s => s.StartsWith("Fenledex"))
            .ToArray();
        var stackTrace = "<unknown>";
        if (stackTraceLines.Any())
        {
            // Each frame after the first starts its own indented line, so frames A and B come out
            // as "A\n  > B".
            stackTrace = string.Join("\n  > ", stackTraceLines);
        }

        return stackTrace;
    }
}
