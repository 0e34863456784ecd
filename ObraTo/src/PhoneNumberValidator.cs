using PhoneNumbers;

namespace ObraTo;

/// <summary>
/// Thin wrapper around libphonenumber-csharp.
/// </summary>
public static class PhoneNumberValidator
{
    /// <summary>
    /// Region used to read numbers without a leading '+' when no usable region is given.
    /// </summary>
    public const string FallbackRegion = "CH";

    private static readonly PhoneNumberUtil Util = PhoneNumberUtil.GetInstance();

    /// <summary>
    /// Parses the input and, if valid, returns it in E.164 format.
    /// Returns null when the input cannot be
    /// interpreted as a valid number.
    /// </summary>
    public static string? TryNormalize(string? input, string? region = null)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        try
        {
            // Parse throws NumberParseException on unreadable text, which becomes null below.
            var phoneNumber = Util.Parse(input, ResolveRegion(region));
            // A number that parses but is not valid for its region also yields null; E.164 is '+',
            // country code and digits, without spaces.
            return Util.IsValidNumber(phoneNumber)
                ? Util.Format(phoneNumber, PhoneNumberFormat.E164)
                : null;
        }
        catch (NumberParseException)
        {
            return null;
        }
    }

    public static bool IsValid(string? input, string? region = null)
    {
        return TryNormalize(input, region) != null;
    }

    private static string ResolveRegion(string? region)
    {
        if (string.IsNullOrWhiteSpace(region))
        {
            return FallbackRegion;
        }

        var countryCode = RegionToken(region);

        // A well-formed but unsupported two-letter code also falls back to CH instead of failing.
        if (countryCode == null || !Util.GetSupportedRegions().Contains(countryCode))
        {
            return FallbackRegion;
        }

        return countryCode;
    }

    private static string? RegionToken(string value)
    {
        // Accept culture names like "de-CH" or "fr-FR" by
        // taking the last segment, but only if it looks like an ISO 3166-1 alpha-2
        // country code. Anything else (e.g. "en", "00", "42") is invalid.
        var countryCode = value.Contains('-')
            ? value.Substring(value.LastIndexOf('-') + 1)
            : value;

        // Lowercase is rejected, so "de-ch" or "ch" falls back to CH.
        if (countryCode.Length != 2 || !countryCode.All(char.IsUpper))
        {
            return null;
        }

        return countryCode;
    }
}
