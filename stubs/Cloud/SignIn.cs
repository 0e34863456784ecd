// Stand-in for the B2C sign-in the program reaches through MSAL (authority
// {Instance}/tfp/{Domain}/{Policy}, served on the HTTPS port): GET .../oauth2/v2.0/authorize signs in
// the stand-in user without asking and answers the form_post page that posts code and state to the
// program's loopback redirect_uri (the xdg-open shim beside this file submits it like a browser);
// POST .../oauth2/v2.0/token redeems the code (one use, PKCE checked) for an access token the
// maintenance stand-in accepts and an unsigned id_token carrying the claims named in the program's
// APIs:Maintenance:ClaimTypes (Cloud:SignIn:Claims:*), plus client_info.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudStandIn;

public record AuthorizationCode(string ClientId, string RedirectUri, string? CodeChallenge, string? CodeChallengeMethod,
    string Scope, string? Nonce, string Policy, DateTimeOffset ValidTo);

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
            if (query["client_id"] != clientId) return Page(400, "AADB2C90117: unknown client_id.");
            if (query["response_type"] != "code") return Page(400, "AADB2C90079: only response_type=code is supported.");
            if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != "http" || !redirect.IsLoopback)
                return Page(400, "AADB2C90006: the redirect_uri is not registered for this client.");

            var code = Gateway.RandomToken();
            lock (state.Lock)
                state.Codes[code] = new AuthorizationCode(clientId, redirectUri, NullIfEmpty(query["code_challenge"]), NullIfEmpty(query["code_challenge_method"]),
                    query["scope"].ToString(), NullIfEmpty(query["nonce"]), policy, DateTimeOffset.UtcNow.AddMinutes(5));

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
            if (form["grant_type"] != "authorization_code") return Error("unsupported_grant_type", "Only authorization_code is supported.");
            AuthorizationCode? code;
            lock (state.Lock)
                state.Codes.Remove(form["code"].ToString(), out code);
            if (code is null || code.ValidTo <= DateTimeOffset.UtcNow || code.Policy != policy)
                return Error("invalid_grant", "AADB2C90080: the authorization code is unknown, used or expired.");
            if (form["client_id"] != code.ClientId || form["redirect_uri"] != code.RedirectUri)
                return Error("invalid_grant", "AADB2C90083: client_id or redirect_uri differ from the authorization request.");
            if (code.CodeChallenge is not null)
            {
                var verifier = form["code_verifier"].ToString();
                var expected = code.CodeChallengeMethod == "S256" ? Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) : verifier;
                if (verifier.Length == 0 || expected != code.CodeChallenge)
                    return Error("invalid_grant", "AADB2C90183: the code_verifier does not match the code_challenge.");
            }

            var lifetime = TimeSpan.FromHours(1);
            var now = DateTimeOffset.UtcNow;
            var tenantId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(domain)));
            var claims = new Dictionary<string, object>
            {
                ["ver"] = "1.0",
                ["iss"] = $"{http.Scheme}://{http.Host}/{tenantId}/v2.0/",
                ["sub"] = user.Id,
                ["aud"] = code.ClientId,
                ["iat"] = now.ToUnixTimeSeconds(),
                ["nbf"] = now.ToUnixTimeSeconds(),
                ["auth_time"] = now.ToUnixTimeSeconds(),
                ["exp"] = (now + lifetime).ToUnixTimeSeconds(),
                ["tfp"] = policy,
            };
            if (code.Nonce is not null) claims["nonce"] = code.Nonce;
            claims[config["Cloud:SignIn:Claims:UserId"] ?? "oid"] = user.Id;
            claims[config["Cloud:SignIn:Claims:DisplayName"] ?? "name"] = user.DisplayName;
            claims[config["Cloud:SignIn:Claims:GivenName"] ?? "given_name"] = user.GivenName;
            claims[config["Cloud:SignIn:Claims:Surname"] ?? "family_name"] = user.Surname;

            var idToken = $"{Segment(new { alg = "none", typ = "JWT" })}.{Segment(claims)}.";
            var clientInfo = Segment(new { uid = $"{user.Id}-{policy.ToLowerInvariant()}", utid = tenantId.ToString() });
            var scope = string.Join(' ', code.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(s => s is not ("openid" or "profile" or "offline_access")));
            return Results.Json(new Dictionary<string, object>
            {
                ["token_type"] = "Bearer",
                ["access_token"] = maintenance.IssueAccessToken(user, lifetime),
                ["expires_in"] = (int)lifetime.TotalSeconds,
                ["ext_expires_in"] = (int)lifetime.TotalSeconds,
                ["scope"] = scope,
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
