// Stand-in for the B2C sign-in the program reaches through MSAL (authority
// {Instance}/tfp/{Domain}/{Policy}, served on the HTTPS port): GET .../oauth2/v2.0/authorize signs in
// the stand-in user without asking and answers the form_post page that posts code and state to the
// program's loopback redirect_uri (the xdg-open shim beside this file submits it like a browser);
// POST .../oauth2/v2.0/token redeems the code (one use, PKCE checked) for an access token the
// maintenance stand-in accepts and an unsigned id_token carrying the claims named in the program's
// APIs:Maintenance:ClaimTypes (Cloud:SignIn:Claims:*), plus client_info. Errors are plain OAuth ones.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudStandIn;

public record AuthorizationCode(string ClientId, string RedirectUri, string? CodeChallenge, string? CodeChallengeMethod,
    string Scope, string Policy, DateTimeOffset ValidTo);

public class SignInState
{
    public readonly object Lock = new();
    public readonly Dictionary<string, AuthorizationCode> Codes = new();
}

public static class SignIn
{
    public static void MapSignIn(this WebApplication app)
    {
        var config = app.Configuration;
        var clientId = config["Cloud:SignIn:ClientId"] ?? "00000000-0000-0000-0000-000000000012";

        app.MapGet("/tfp/{domain}/{policy}/oauth2/v2.0/authorize", (string domain, string policy, HttpRequest http, SignInState state, StandInUser user) =>
        {
            var query = http.Query;
            string redirectUri = query["redirect_uri"].ToString(), responseState = query["state"].ToString();
            if (query["client_id"] != clientId) return Page(400, "invalid_request: unknown client_id.");
            if (query["response_type"] != "code") return Page(400, "invalid_request: only response_type=code is supported.");
            if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != "http" || !redirect.IsLoopback)
                return Page(400, "invalid_request: the redirect_uri is not registered for this client.");

            var code = Gateway.RandomToken();
            lock (state.Lock)
                state.Codes[code] = new AuthorizationCode(clientId, redirectUri, NullIfEmpty(query["code_challenge"]), NullIfEmpty(query["code_challenge_method"]),
                    query["scope"].ToString(), policy, DateTimeOffset.UtcNow.AddMinutes(5));

            if (query["response_mode"] != "form_post")
                return Results.Redirect($"{redirectUri}{(redirectUri.Contains('?') ? '&' : '?')}code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(responseState)}");
            var body = new StringBuilder()
                .Append("<!DOCTYPE html>\n<html><head><title>Sign in</title></head>\n<body onload=\"document.forms[0].submit()\">\n")
                .Append($"<p>Signed in as {WebUtility.HtmlEncode(user.DisplayName)}.</p>\n")
                .Append($"<form method=\"post\" action=\"{WebUtility.HtmlEncode(redirectUri)}\">\n")
                .Append($"<input type=\"hidden\" name=\"code\" value=\"{WebUtility.HtmlEncode(code)}\">\n")
                .Append($"<input type=\"hidden\" name=\"state\" value=\"{WebUtility.HtmlEncode(responseState)}\">\n")
                .Append("<noscript><input type=\"submit\" value=\"Continue\"></noscript>\n</form>\n</body></html>\n");
            return Results.Content(body.ToString(), "text/html");
        });

        app.MapPost("/tfp/{domain}/{policy}/oauth2/v2.0/token", async (string domain, string policy, HttpRequest http, SignInState state, MaintenanceState maintenance, StandInUser user) =>
        {
            if (!http.HasFormContentType) return Error("invalid_request", "Form body expected.");
            var form = await http.ReadFormAsync();
            if (form["grant_type"] != "authorization_code") return Error("invalid_request", "Only authorization_code is supported.");
            AuthorizationCode? code;
            lock (state.Lock)
                state.Codes.Remove(form["code"].ToString(), out code);
            if (code is null || code.ValidTo <= DateTimeOffset.UtcNow || code.Policy != policy)
                return Error("invalid_grant", "The authorization code is unknown, used or expired.");
            if (form["client_id"] != code.ClientId || form["redirect_uri"] != code.RedirectUri)
                return Error("invalid_grant", "client_id or redirect_uri differ from the authorization request.");
            if (code.CodeChallenge is not null)
            {
                var verifier = form["code_verifier"].ToString();
                var expected = code.CodeChallengeMethod == "S256" ? Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) : verifier;
                if (verifier.Length == 0 || expected != code.CodeChallenge)
                    return Error("invalid_grant", "The code_verifier does not match the code_challenge.");
            }

            var lifetime = TimeSpan.FromHours(1);
            // The id_token holds only the claims the program reads (APIs:Maintenance:ClaimTypes).
            var claims = new Dictionary<string, object>
            {
                [config["Cloud:SignIn:Claims:UserId"] ?? "oid"] = user.Id,
                [config["Cloud:SignIn:Claims:DisplayName"] ?? "name"] = user.DisplayName,
                [config["Cloud:SignIn:Claims:GivenName"] ?? "given_name"] = user.GivenName,
                [config["Cloud:SignIn:Claims:Surname"] ?? "family_name"] = user.Surname,
            };
            // Unlike B2C, which signs its id tokens, this stub sends alg none with an empty
            // signature segment.
            var idToken = $"{Segment(new { alg = "none", typ = "JWT" })}.{Segment(claims)}.";
            // MSAL asks for client_info (client_info=1) and builds the account's home id from it
            // (uid.utid); without it the B2C sign-in fails.
            var tenantId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(domain)));
            // utid is a GUID built from the MD5 hash of the domain segment rather than a real
            // tenant id, so the same domain always gives the same value.
            var clientInfo = Segment(new { uid = $"{user.Id}-{policy.ToLowerInvariant()}", utid = tenantId.ToString() });
            return Results.Json(new Dictionary<string, object>
            {
                ["token_type"] = "Bearer",
                ["access_token"] = maintenance.IssueAccessToken(user, lifetime),
                ["expires_in"] = (int)lifetime.TotalSeconds,
                ["id_token"] = idToken,
                ["client_info"] = clientInfo,
            });
        });
    }

    private static string Segment(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

    private static string? NullIfEmpty(Microsoft.Extensions.Primitives.StringValues value) => string.IsNullOrEmpty(value) ? null : value.ToString();

    private static IResult Error(string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: 400);

    private static IResult Page(int status, string text) =>
        Results.Content($"<!DOCTYPE html><html><head><title>Sign in</title></head><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>", "text/html", statusCode: status);
}
