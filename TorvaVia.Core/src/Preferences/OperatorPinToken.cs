/*
 * Issues and checks expiring tokens of the form "<unix milliseconds>.<base64 HMAC-SHA256>". The
 * MAC covers both the expiry text and the PIN. A token therefore verifies only in the same process
 * run and with the same PIN, and only while its expiry lies within the next MaxLifetime.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TorvaVia.Core.Preferences;

public static class OperatorPinToken
{
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromHours(8);

    // signs with a random key that lives only for this process run
    private static readonly byte[] ProcessKey = RandomNumberGenerator.GetBytes(32);

    public static string Create(DateTimeOffset validUntil, string? pin)
    {
        var until = validUntil.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        return $"{until}.{Sign(until, pin)}";
    }

    // returns the expiry the token claims if it verifies, else null
    public static DateTimeOffset? Validate(string token, string? pin, DateTimeOffset now)
    {
        var parts = token.Split('.');
        // NumberStyles.None rejects signs, spaces and separators, so a negative or padded expiry
        // fails here.
        if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var ms))
            return null;

        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(parts[0], pin)), Encoding.ASCII.GetBytes(parts[1])))
            return null;

        var until = DateTimeOffset.FromUnixTimeMilliseconds(ms);
        // With now at 10:00, an expiry of 17:59 passes, while 18:01 (over 8 hours ahead) or 09:59
        // (past) return null.
        return until > now && until <= now + MaxLifetime ? until : null;
    }

    private static string Sign(string until, string? pin)
        => Convert.ToBase64String(HMACSHA256.HashData(ProcessKey, Encoding.UTF8.GetBytes($"{until}|{pin}")));
}
