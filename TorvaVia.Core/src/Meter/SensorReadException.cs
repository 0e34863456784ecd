/*
 * Exception for sensor reading failures, optionally wrapping the underlying cause.
 */
namespace TorvaVia.Core.Meter
{
    public class SensorReadException : Exception
    {
        public SensorReadException(string message, Exception? inner = null) : base(message, inner) { }
    }
}
