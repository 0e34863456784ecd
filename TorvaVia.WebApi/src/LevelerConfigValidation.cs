namespace TorvaVia.WebApi;

/// <summary>
/// Validation helpers for the leveler configuration. Independent of ASP.NET
/// request binding and device calls; return <see cref="IResult"/> so the
/// Minimal API endpoints can use them directly.
/// </summary>
internal static class LevelerConfigValidation
{
    /// <summary>
    /// Validates a complete static IP configuration: valid IPv4 addresses
    /// everywhere except DNS, which may be empty.
    /// Returns a validation problem or <c>null</c> when valid.
    /// </summary>
    public static IResult? StaticIp(string ip, string netmask, string gateway, string dns)
    {
        if (!IsIpv4(ip))
            return Invalid("ip", "Invalid IP address");
        if (!IsIpv4(netmask))
            return Invalid("netmask", "Invalid netmask");
        if (!IsIpv4(gateway))
            return Invalid("gateway", "Invalid gateway");
        if (!string.IsNullOrWhiteSpace(dns) && !IsIpv4(dns))
            return Invalid("dns", "Invalid DNS address");
        return null;
    }

    /// <summary>
    /// Validates a Wi-Fi station configuration: SSID 1-32 bytes and free of
    /// ';', Password empty (open network) or 8-64 chars and free of ';',
    /// DHCP or a valid static IP set. Returns a validation problem or
    /// <c>null</c> when valid.
    /// </summary>
    public static IResult? Wifi(WifiConfigDto c)
    {
        // The limit counts UTF-8 bytes, not characters, so a 16-character SSID of three-byte
        // characters (48 bytes) is rejected; a null SSID counts as zero bytes.
        var ssidBytes = System.Text.Encoding.UTF8.GetByteCount(c.Ssid ?? "");
        if (ssidBytes is < 1 or > 32)
            return Invalid("ssid", "SSID must be 1 to 32 characters");
        // The length check above has already rejected a null SSID, so the null-forgiving operator
        // cannot throw here.
        if (c.Ssid!.Contains(';'))
            return Invalid("ssid", "SSID must not contain ';'");
        var passwordLength = (c.Password ?? "").Length;
        // Length counts UTF-16 chars, unlike the SSID byte count; an empty password is allowed, so
        // 0 passes while 1 to 7 fail.
        if (passwordLength is > 0 and < 8 || passwordLength > 64)
            return Invalid("password",
                "Password must be empty (open network) or 8 to 64 characters");
        if (c.Password?.Contains(';') == true)
            return Invalid("password", "Password must not contain ';'");
        // With DHCP the static IP fields are not checked at all, whatever they contain.
        return c.Dhcp
            ? null
            : StaticIp(c.Ip, c.Netmask, c.Gateway, c.Dns);
    }

    /// <summary>
    /// Validates the external API settings: hostname up to 32 characters of
    /// letters, digits and '-' (not at either end), API key either empty or
    /// 16 to 64 characters of letters, digits and - . _ ~, admin password
    /// empty or 8 to 64 printable ASCII characters (no ';'). Returns a
    /// validation problem or <c>null</c> when valid.
    /// </summary>
    public static IResult? NetworkApi(NetworkApiRequest r)
    {
        var hostname = r.Hostname?.Trim() ?? "";
        // An empty hostname passes every check here, since a null or blank value becomes "" after
        // trimming.
        if (hostname.Length > 32 || hostname.StartsWith('-') || hostname.EndsWith('-')
            || hostname.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            return Invalid("hostname",
                "Hostname: up to 32 characters a-z, 0-9 and '-'");

        var apiKey = r.ApiKey?.Trim() ?? "";
        if (apiKey.Length is > 0 and < 16 || apiKey.Length > 64
            || apiKey.Any(c => !char.IsAsciiLetterOrDigit(c)
                && c is not ('-' or '.' or '_' or '~')))
            return Invalid("apiKey",
                "API key: empty or 16 to 64 characters A-Z, a-z, 0-9, - _ . ~");

        // Unlike hostname and API key, the password is not trimmed, so leading or trailing spaces
        // count and are allowed.
        var adminPassword = r.AdminPassword ?? "";
        if (adminPassword.Length is > 0 and < 8 || adminPassword.Length > 64
            || adminPassword.Any(c => c < ' ' || c > '~' || c == ';'))
            return Invalid("adminPassword",
                "Admin password: 8 to 64 printable characters, no ';'");

        return null;
    }

    private static bool IsIpv4(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip))
            return false;
        var parts = ip.Trim().Split('.');
        // Each octet is plain digits without a sign, space or leading zero ("010" and "+1" fail).
        return parts.Length == 4 && parts.All(p => p.All(char.IsAsciiDigit) && (p.Length == 1 || p[0] != '0') &&
            int.TryParse(p, out var n) && n is >= 0 and <= 255);
    }

    private static IResult Invalid(string field, string message) =>
        UiApiEditEndpoints.Invalid(field, message);
}
