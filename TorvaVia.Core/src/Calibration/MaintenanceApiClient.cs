/*
 * Signs a user in through MSAL's interactive browser flow against a B2C authority and hands out
 * HTTP clients for the maintenance API that carry the resulting access token. The constructor
 * reads the authority, policies, scopes, claim type names and base URL from the "APIs:Maintenance"
 * configuration section and builds one public client application. LogIn fills the token and user
 * fields from the sign-in result, and LogOut clears them. GetClient reads the token when it is
 * called, so API calls are authenticated only after a successful LogIn.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using System.Security.Claims;
using DrabeLix.SensorMaintenanceAPI.Client;

namespace TorvaVia.Core.Calibration
{
    /// <summary>
    /// .NET MAUI Blazor does not support MSAL browser extensions. So we'll use
    /// AcquireTokenInteractive, which will open a browser window for the user
    /// to sign in. This is the recommended approach for MAUI Blazor apps.
    /// </summary>
    public class MaintenanceApiClient : MaintenanceApiClientBase
    {
        private readonly ILogger<MaintenanceApiClient> _log;
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// Claim type names come from configuration, so the claims read from the token can be
        /// changed without code changes.
        /// </summary>
        private readonly string _displayNameClaimType;
        private readonly string _userIdClaimType;
        private readonly string _givennameClaimType;
        private readonly string _surnameClaimType;
        /// <summary>
        /// Full authority URIs, one for each user flow, built in the constructor.
        /// </summary>
        private readonly string _policySignUpSignInUri;
        private readonly string _policyResetPasswordUri;
        private readonly string[] _scopes;

        private readonly IPublicClientApplication _publicClientApp;

        /// <summary>
        /// IsLoggedIn is derived from this field alone.
        /// </summary>
        private string? _currentAccessToken = null;

        private readonly string _maintenanceApiBaseUrl;

        /// <summary>
        /// Check if the user is logged in.
        /// </summary>
        public bool IsLoggedIn => !string.IsNullOrEmpty(_currentAccessToken);

        /// <summary>
        /// The display name of the currently logged in user.
        /// </summary>
        public string? LoggedInUserDisplayName { get; set; } = string.Empty;

        /// <summary>
        /// The user id of the currently logged in user.
        /// </summary>
        public string? LoggedInUserId { get; set; } = string.Empty;

        /// <summary>
        /// The calibrator application url.
        /// </summary>
        public string? CalibratorApplicationUrl { get; private set; }


        public MaintenanceApiClient(IConfiguration configuration, ILogger<MaintenanceApiClient> log, IHttpClientFactory httpClientFactory)
        {
            _log = log;
            _httpClientFactory = httpClientFactory;

            var maintenanceApiSection = configuration.GetSection("APIs:Maintenance");
            var authSection = maintenanceApiSection.GetSection("Authentication");


            // The ! only suppresses nullable warnings; it does not check that the key exists.
            var domain = authSection["Domain"]!;
            var instance = authSection["Instance"]!;
            var clientId = authSection["ClientId"]!;
            var redirectUri = authSection["RedirectUri"]!;

            var authorityUri = $"{instance}/tfp/{domain}/";
            _policySignUpSignInUri = authorityUri + authSection["SignUpSignInPolicyId"]!;
            _policyResetPasswordUri = authorityUri + authSection["ResetPasswordPolicyId"]!;

            _scopes = authSection.GetSection("Scopes").Get<string[]>()!;

            var claimTypesSection = maintenanceApiSection.GetSection("ClaimTypes");
            _displayNameClaimType = claimTypesSection["DisplayName"]!;
            _userIdClaimType = claimTypesSection["UserId"]!;
            _givennameClaimType = claimTypesSection["GivenName"]!;
            _surnameClaimType = claimTypesSection["Surname"]!;

            // Not forced non-null, since the property allows null.
            CalibratorApplicationUrl = maintenanceApiSection["CalibratorApplicationUrl"];

            _maintenanceApiBaseUrl = maintenanceApiSection["BaseUrl"]!;

            // Maps MSAL log levels onto ILogger levels, with Info and anything unlisted falling to
            // Information. The Always level passes every MSAL message through, with personal data
            // excluded.
            _publicClientApp = PublicClientApplicationBuilder
                .Create(clientId)
                .WithB2CAuthority(_policySignUpSignInUri)
                .WithRedirectUri(redirectUri)
                .WithLogging((level, message, containsPii) => log.Log(level switch
                    {
                        Microsoft.Identity.Client.LogLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
                        Microsoft.Identity.Client.LogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
                        Microsoft.Identity.Client.LogLevel.Verbose => Microsoft.Extensions.Logging.LogLevel.Debug,
                        _ => Microsoft.Extensions.Logging.LogLevel.Information
                    }, message),
                    Microsoft.Identity.Client.LogLevel.Always,
                    enablePiiLogging: false) // pii = personally identifiable information: usually user ids.
                .Build();
        }

        /// <summary>
        /// Log in the user.
        /// </summary>
        public async Task LogIn()
        {
            AuthenticationResult? authResult = null;

            try
            {
                // The first attempt uses the sign-up/sign-in authority set when the client was
                // built.
                authResult = await _publicClientApp
                    .AcquireTokenInteractive(_scopes)
                    .ExecuteAsync();
            }
            catch (MsalException ex)
            {
                // A cancelled sign-in clears any earlier user state and returns without throwing.
                if (ex.ErrorCode == "authentication_canceled")
                {
                    // The user canceled the sign-in process.
                    _currentAccessToken = null;
                    LoggedInUserDisplayName = null;
                    LoggedInUserId = null;

                    return;
                }

                // Handle the case where the user wants to reset their password.
                if (ex.Message.Contains("AADB2C90118"))
                {
                    // The second interactive attempt overrides the authority with the
                    // reset-password policy and asks the user to pick an account again.
                    try
                    {
                        authResult = await _publicClientApp
                            .AcquireTokenInteractive(_scopes)
                            .WithPrompt(Prompt.SelectAccount)
                            .WithB2CAuthority(_policyResetPasswordUri)
                            .ExecuteAsync();
                    }
                    catch (MsalException ex2)
                    {
                        if (ex2.ErrorCode == "authentication_canceled")
                        {
                            // The user canceled the sign-in process.
                            _currentAccessToken = null;
                            LoggedInUserDisplayName = null;
                            LoggedInUserId = null;

                            return;
                        }

                        // Any other failure of the reset attempt is rethrown with its original
                        // stack.
                        throw;
                    }
                }
                else
                {
                    // Any other MSAL error propagates to the caller.
                    throw;
                }
            }

            // Reached only when one of the two attempts succeeded, so authResult is not null here.
            _currentAccessToken = authResult.AccessToken;
            LoggedInUserDisplayName = GetUserDisplayName(authResult.ClaimsPrincipal);
            // Left null when the token has no claim of the configured user id type.
            LoggedInUserId = GetUserClaimOrNull(authResult.ClaimsPrincipal, _userIdClaimType);
        }

        /// <summary>
        /// Log out the user.
        /// </summary>
        public void LogOut()
        {
            // Only clears the fields held here; nothing is called on the MSAL client.
            _currentAccessToken = null;
            LoggedInUserDisplayName = null;
            LoggedInUserId = null;
        }

        protected override HttpClient GetClient()
        {
            // BaseAddress and the header are set on each created instance, so every call gets the
            // current token.
            var client = _httpClientFactory.CreateClient("MaintenanceApiClient");
            client.BaseAddress = new Uri(_maintenanceApiBaseUrl);
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {_currentAccessToken}");

            return client;
        }


        private string? GetUserDisplayName(ClaimsPrincipal principal)
        {
            // The configured display name claim takes precedence over the name parts.
            var displayName = GetUserClaimOrNull(principal, _displayNameClaimType);

            if (!string.IsNullOrEmpty(displayName))
                return displayName;

            // Combine the user's given name and surname to form their display name
            // (useful when user account doesn't have display name)
            var givenName = GetUserClaimOrNull(principal, _givennameClaimType);
            var surname = GetUserClaimOrNull(principal, _surnameClaimType);

            // With only a given name G this returns "G " with a trailing space. With neither part
            // present it returns null.
            if (!string.IsNullOrEmpty(givenName) || !string.IsNullOrEmpty(surname))
                return $"{givenName} {surname}";

            return null;
        }

        private string? GetUserClaimOrNull(ClaimsPrincipal principal, string claimType)
        {
            // SingleOrDefault returns null when no claim matches and throws
            // InvalidOperationException when more than one claim has this type.
            var claim = principal.Claims.SingleOrDefault(c => c.Type == claimType);
            return claim?.Value;
        }
    }
}
