using PelroLix;

namespace TorvaVia.WebApi;

/// <summary>
/// Snapshot of who or what caused an event.
/// </summary>
public record EventOriginDto(
    EventOriginKind Kind,
    string? UserName);
