/*
 * A record wrapping a single Recording and adding no members of its own.
 */
namespace TorvaVia.Core.Models;

public record LiveRecording(Recording Recording);
