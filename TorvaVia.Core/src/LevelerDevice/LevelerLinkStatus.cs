using DrabeLix.LevelerInterface;

namespace TorvaVia.Core.LevelerDevice;

/// <summary>
/// State of a leveler link for the UI banner indicator and the <c>status</c>/<c>show</c> output of the CLI (V2.0).
/// </summary>
public record LevelerLinkStatus(
    LevelerConnectionType Type,
    LevelerLinkState State,
    string? Detail = null,
    LevelerControlSource Controller = default,
    string? ControllerClient = null,
    DateTimeOffset? LastExchange = null)
{
    /// <summary>True for the states that put the banner and the CLI indicator into alert.</summary>
    public bool IsProblem => State is LevelerLinkState.NoDevice
        or LevelerLinkState.Unreachable
        or LevelerLinkState.Unauthorized
        or LevelerLinkState.CertificateMismatch
        or LevelerLinkState.Error;
}
