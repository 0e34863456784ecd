using DrabeLix.LevelerInterface;

namespace TorvaVia.Core.LevelerDevice;

/// <summary>
/// État d'un lien Leveler pour l'indicateur du bandeau de l'UI et la sortie <c>status</c>/<c>show</c> du CLI (V2.0).
/// </summary>
public record LevelerLinkStatus(
    LevelerConnectionType Type,
    LevelerLinkState State,
    string? Detail = null,
    LevelerControlSource Controller = default,
    string? ControllerClient = null,
    DateTimeOffset? LastExchange = null)
{
    /// <summary>Vrai pour les états qui relèvent le bandeau en alerte et l'indicateur CLI.</summary>
    public bool IsProblem => State is LevelerLinkState.NoDevice
        or LevelerLinkState.Unreachable
        or LevelerLinkState.Unauthorized
        or LevelerLinkState.CertificateMismatch
        or LevelerLinkState.Error;
}
