using TorvaVia.Core.Preferences;

namespace TorvaVia.WebApi;

internal sealed class OpenForLiveScreenAttribute : Attribute;

/// <summary>
/// Decides whether a request came from the UI. With an operator PIN configured, a valid
/// operator-PIN token is required.
/// </summary>
internal class UiApiSession(IUserPreferencesStore userPreferencesStore)
{
    /// <summary>Reads the PIN out of the store per call rather than caching it, so changing the PIN needs nothing from here.</summary>
    public async Task<string?> GetPin()
    {
        var pin = (await userPreferencesStore.GetUserPreferences()).OperatorPin;
        // An empty PIN counts as no PIN, so clearing the field unlocks the UI instead of requiring
        // an empty PIN.
        return string.IsNullOrEmpty(pin) ? null : pin;
    }

    /// <summary>
    /// With no PIN configured the UI is unlocked, so there is nothing to exchange a PIN for and
    /// no token is issued — the caller is already let through by <see cref="IsAuthorized"/>.
    /// With a PIN configured, a wrong PIN gets no token rather than a fallback, otherwise the lock
    /// could be defeated by simply trying.
    /// </summary>
    public async Task<SessionDto?> CreateSession(string pin)
    {
        var configured = await GetPin();
        if (configured is null)
        {
            // Both fields null signals an unlocked UI; this differs from the null result for a
            // wrong PIN.
            return new SessionDto(null, null);
        }

        if (pin != configured)
        {
            return null;
        }

        // The token carries its own expiry, so a token stops verifying after MaxLifetime even if
        // the PIN never changes.
        var expires = ObraTo.WallClock.Now + OperatorPinToken.MaxLifetime;
        return new SessionDto(OperatorPinToken.Create(expires, configured), expires);
    }

    public async Task<bool> IsAuthorized(HttpContext context)
    {
        var pin = await GetPin();
        // Verification is against the current PIN, so changing the PIN invalidates every token
        // issued under the old one.
        return pin is null || GetToken(context.Request) is { } token && OperatorPinToken.Validate(token, pin, ObraTo.WallClock.Now) is not null;
    }

    /// <summary>
    /// Bearer header for every UI request, the query string for connections that cannot
    /// carry one.
    /// </summary>
    private static string? GetToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        // The scheme is matched case-insensitively, and any header without it falls through to the
        // query string.
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return header["Bearer ".Length..].Trim();
        }

        // With neither header nor query value, a null token reaches Verify.
        return request.Query.TryGetValue("token", out var value) ? value.ToString() : null;
    }
}
public record LanguageDto(string Locale)
{
}
public record OperatorPinRequest(string Pin);
public record AutonomousModeDto(UserPreferences.AutonomousModes Mode, Guid? MeasurementId);

public record ExternalApiDto(UserPreferences.ApiModes Mode, int Port, string ApiKey, bool ShowPort,
    string HostName);

public record ExternalApiRequest(UserPreferences.ApiModes Mode, int? Port, string? ApiKey);

public record UpdateChannelDto(bool Beta);
public record LicenseDto(string PackageId, string PackageVersion, string? PackageProjectUrl, string? Copyright,
    string? Authors, string? License, string? LicenseUrl);
