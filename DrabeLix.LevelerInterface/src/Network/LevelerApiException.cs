/*
 * Exceptions for leveler access: one carries the HTTP status and optional error code of a failed
 * API call, the other the expected and actual SHA-256 fingerprints when the leveler's certificate
 * differs from its pin.
 */
using System.Net;

namespace DrabeLix.LevelerInterface.Network;

public class LevelerApiException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public string? ErrorCode { get; }

    public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;
    /// <summary>
    /// HTTP 429 Too Many Requests is treated as the leveler locking the client out.
    /// </summary>
    public bool IsLockedOut => StatusCode == HttpStatusCode.TooManyRequests;

    /// <summary>
    /// For example, 401 with error code "x" gives the message "Leveler API returned 401
    /// Unauthorized: x".
    /// </summary>
    public LevelerApiException(HttpStatusCode statusCode, string? errorCode = null)
        : base($"Leveler API returned {(int)statusCode} {statusCode}" + (errorCode == null ? "" : $": {errorCode}"))
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }
}

public class LevelerCertificateMismatchException : Exception
{
    public string Expected { get; }
    public string Actual { get; }

    public LevelerCertificateMismatchException(string expected, string actual, Exception? inner = null)
        : base($"Leveler certificate changed: expected SHA-256 {expected}, got {actual}", inner)
    {
        Expected = expected;
        Actual = actual;
    }
}
