/*
 * Measures how long a block takes and logs it: Profile returns an object that starts a stopwatch
 * on creation and, when disposed, logs the caption and the elapsed milliseconds at the chosen
 * level.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TorvaVia.UI.Utils;

public static class Tracing
{
    public static IDisposable? Profile(Microsoft.Extensions.Logging.ILogger logger, Microsoft.Extensions.Logging.LogLevel level, string caption)
    {
        if (!logger.IsEnabled(level))
        {
            // Returns null when the level is disabled, so nothing is timed; a using statement
            // accepts a null resource.
            return null;
        }

        return new ProfileOnDispose(logger, level, caption);
    }

    internal class ProfileOnDispose : IDisposable
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly Microsoft.Extensions.Logging.LogLevel _level;
        private readonly string _caption;
        private readonly Stopwatch _sw;

        public ProfileOnDispose(Microsoft.Extensions.Logging.ILogger logger, Microsoft.Extensions.Logging.LogLevel level, string caption)
        {
            _logger = logger;
            _level = level;
            _caption = caption;
            _sw = new Stopwatch();
            _sw.Start();
        }

        public void Dispose()
        {
            _sw.Stop();
            _logger.Log(_level, "{Caption} used {Millis}ms", _caption, _sw.ElapsedMilliseconds);
        }
    }
}
