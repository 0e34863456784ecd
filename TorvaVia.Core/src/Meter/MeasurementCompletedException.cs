/*
 * An internal InvalidOperationException subtype that adds nothing beyond the message it is given.
 */
namespace TorvaVia.Core.Meter;

internal class MeasurementCompletedException(string message) : InvalidOperationException(message);
