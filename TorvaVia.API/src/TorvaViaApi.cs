/*
 * Serves a REST API under /api, either mapped onto a host-supplied WebApplication or on a separate
 * Kestrel server listening on the port set in user preferences. Each request first passes an
 * endpoint filter that accepts the API key from an X-Api-Key header, a Basic Authorization header
 * or an apiKey query parameter, compared against the key cached from preferences. Each handler
 * then checks the cached API mode: Off forbids every endpoint, and ExternalLevelerOnly also
 * forbids /control and /leveler/settings. Initialize loads mode and key before mapping routes, and
 * ReinitializeAfterConfigChange reloads them, rebuilding the server in standalone mode.
 */
using Microsoft.OpenApi;
using TorvaVia.Core;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.Telemetry;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Net;
using System.Text;
using static TorvaVia.API.StateDataProvider;
using static TorvaVia.API.LiveDataProvider;
using static TorvaVia.API.MeasurementsDataProvider;
using static TorvaVia.Core.Preferences.UserPreferences;

namespace TorvaVia.API
{
    internal class TorvaViaAPI : ITorvaViaAPI, IAsyncDisposable
    {
        private readonly IUserPreferencesStore _prefsStore;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<TorvaViaAPI> _log;

        /// <summary>
        /// Stays null when the mode is Off at startup or after a reinitialization to Off, so every
        /// use of it is null-checked.
        /// </summary>
        private WebApplication _standaloneApp;
        /// <summary>
        /// Set by InitializeStandalone and never reset, so later reinitializations always rebuild a
        /// standalone server rather than relying on host-mapped routes.
        /// </summary>
        private bool _standaloneMode;

        /// <summary>
        /// Cached copies of the preferences, read by every request; refreshed only by
        /// InitializeFromPrefs and ReinitializeAfterConfigChange, so preference edits have no
        /// effect until one of them runs.
        /// </summary>
        private ApiModes _mode;
        private string _apiKey;

        public TorvaViaAPI(IUserPreferencesStore prefsStore, LiveDataProvider liveDataProvider, IServiceProvider serviceProvider, ILogger<TorvaViaAPI> log)
        {
            _prefsStore = prefsStore;
            _serviceProvider = serviceProvider;
            _log = log;
            // Called once per construction, before any route is mapped.
            liveDataProvider.AttachToEvent();
        }

        public static void SetupSwaggerGen(SwaggerGenOptions c)
        {
            // The document name "current" must match the first path segment of the UI endpoint
            // registered in Initialize.
            c.SwaggerDoc("current", new OpenApiInfo { Title = "TorvaVia API", Version = ObraTo.DisplayVersion.GetDisplayVersion() });
            c.AddSecurityDefinition("API Key", new OpenApiSecurityScheme
            {
                Type = SecuritySchemeType.ApiKey,
                In = ParameterLocation.Header,
                Name = "X-Api-Key"
            });
            // Applies the X-Api-Key scheme to every operation in the document, so the Swagger UI
            // sends the key with each request.
            c.AddSecurityRequirement(document => new()
            {
                [new OpenApiSecuritySchemeReference("API Key", document)] = []
            });
        }

        public async Task InitializeStandalone()
        {
            _standaloneMode = true;
            var prefs = await _prefsStore.GetUserPreferences();
            // With the mode Off no server is built or started.
            if (prefs.ApiMode != ApiModes.Off)
            {
                var builder = WebApplication.CreateBuilder();
                builder.Services.AddEndpointsApiExplorer();
                builder.Services.AddSwaggerGen(SetupSwaggerGen);
                // Each service is resolved from the outer container, so the standalone server uses
                // the application's own registrations rather than new ones.
                builder.Services.AddTransient(r => _serviceProvider.GetRequiredService<ActionHandler>());
                builder.Services.AddTransient(r => _serviceProvider.GetRequiredService<StateDataProvider>());
                builder.Services.AddTransient(r => _serviceProvider.GetRequiredService<MeasurementsDataProvider>());
                // Registered as a singleton here, so this container resolves it once from the
                // outer provider and then reuses that instance.
                builder.Services.AddSingleton(r => _serviceProvider.GetRequiredService<LiveDataProvider>());
                builder.Services.AddTransient(r => _serviceProvider.GetRequiredService<ExternalLevelerHandler>());
                builder.Services.AddTransient(r => _serviceProvider.GetRequiredService<LevelerSettingsHandler>());
                builder.Services.AddTransient(r => _serviceProvider.GetRequiredService<TelemetryBuffer>());
                builder.Logging.AddTelemetryLogger();
                builder.WebHost.ConfigureKestrel(serverOptions =>
                {
                    serverOptions.ListenAnyIP(prefs.ApiPort);
                });
                _standaloneApp = builder.Build();
                // Routes are mapped before UseRouting and Start; Initialize also reloads the
                // preferences a second time.
                await Initialize(_standaloneApp);
                _standaloneApp.UseRouting();

                // Start returns once the server is listening, so the caller is not blocked for the
                // server's lifetime.
                _standaloneApp.Start();
            }
        }

        public async Task Initialize(WebApplication app)
        {
            await InitializeFromPrefs();
            // The filter runs before every handler in the group, including the fallback, so a bad
            // key yields 401 before any mode check or 404.
            var route = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            {
                if (!CheckApiKeyAuthentication(context.HttpContext.Request.Headers, context.HttpContext.Request.Query))
                {
                    return Results.Unauthorized();
                }
                return await next(context);
            });

            // Unmatched /api paths return 404, but only after authentication passes.
            route.MapFallback("{**unknown}", () => Results.NotFound());

            route.MapGet("/state",
                (StateDataProvider provider) =>
                {
                    return _mode == ApiModes.Off ? Results.StatusCode((int)HttpStatusCode.Forbidden) : Results.Ok(provider.GetCurrentState());
                }).Produces<ApiState>()
            .Produces((int)HttpStatusCode.Forbidden);

            route.MapPost("/control",
                async (ActionHandler.ActionRequest request, ActionHandler handler) =>
                {
                    // Actions are refused in ExternalLevelerOnly as well as Off.
                    if (_mode == ApiModes.Off ||
                        _mode == ApiModes.ExternalLevelerOnly)
                    {
                        return Results.StatusCode((int)HttpStatusCode.Forbidden);
                    }
                    var result = await handler.Handle(request);
                    if (result.Success)
                    {
                        _log.LogInformation("Action {Request} executed successfully via API", request);
                    }
                    else
                    {
                        _log.LogInformation("Action {Request} via API failed: {Err}", request, result.ErrorMessage);
                    }
                    // A failed action still returns 200, with the failure reported inside the
                    // response body.
                    return Results.Ok(result);
                })
            .Produces<ActionHandler.ActionResponse>()
            .Produces((int)HttpStatusCode.Forbidden);

            route.MapGet("/measurements",
                async (MeasurementsDataProvider provider) =>
                {
                    if (_mode == ApiModes.Off)
                    {
                        return Results.StatusCode((int)HttpStatusCode.Forbidden);
                    }
                    return Results.Ok(await provider.GetMeasurements());
                }).Produces<IEnumerable<ApiMeasurement>>()
            .Produces((int)HttpStatusCode.Forbidden);

            route.MapGet("/live",
                (LiveDataProvider liveDataProvider) =>
                {
                    return _mode == ApiModes.Off ? Results.StatusCode((int)HttpStatusCode.Forbidden) : Results.Ok(liveDataProvider.GetLiveValue());
                })
            .Produces<ApiLiveValues>()
            .Produces((int)HttpStatusCode.Forbidden);

            route.MapPost("/leveler/settings",
                async (LevelerSettingsHandler.LevelerSettingsRequest request, LevelerSettingsHandler handler) =>
                {
                    if (_mode == ApiModes.Off)
                    {
                        return Results.StatusCode((int)HttpStatusCode.Forbidden);
                    }
                    // Leveler settings are refused in ExternalLevelerOnly, unlike the /leveler
                    // endpoint below.
                    if (_mode == ApiModes.ExternalLevelerOnly)
                    {
                        return Results.StatusCode((int)HttpStatusCode.Forbidden);
                    }
                    // The handler's own result is returned as is, so the validation, 404 and 409
                    // responses declared below come from the handler.
                    return await handler.Handle(request);
                })
            .Produces<LevelerSettingsHandler.LevelerSettingsResponse>(200)
            .ProducesValidationProblem()
            .Produces((int)HttpStatusCode.Forbidden)
            .Produces((int)HttpStatusCode.NotFound)
            .ProducesProblem((int)HttpStatusCode.Conflict);

            route.MapPost("/leveler",
                (ExternalLevelerHandler.LevelerRequest request, ExternalLevelerHandler handler) =>
                {
                    // Only Off is refused here, which makes this the one write endpoint left open
                    // in ExternalLevelerOnly mode.
                    return _mode == ApiModes.Off ? Results.StatusCode((int)HttpStatusCode.Forbidden) : Results.Ok(handler.Handle(request));
                })
            .Produces<ExternalLevelerHandler.LevelerResponse>()
            .Produces((int)HttpStatusCode.Forbidden);

            app.UseSwagger();
            app.UseSwaggerUI(o =>
            {
                // The relative path resolves against the Swagger UI page, reaching the "current"
                // document set up in SetupSwaggerGen.
                o.SwaggerEndpoint($"current/swagger.json", "TorvaVia API");
            });
        }

        public async Task ReinitializeAfterConfigChange()
        {
            // Dispose existing instance if we have one
            if (_standaloneMode && _standaloneApp != null)
            {
                // The old server is stopped and disposed first, because the rebuilt one may listen
                // on the same port.
                await _standaloneApp.StopAsync();
                await _standaloneApp.DisposeAsync();
                _standaloneApp = null!;
            }

            var prefs = await _prefsStore.GetUserPreferences();
            _mode = prefs.ApiMode;
            _apiKey = prefs.ApiKey.Trim();

            // In hosted mode the routes stay mapped and only the cached mode and key change, so
            // switching to Off makes them answer 403; in standalone mode switching to Off leaves
            // no server running.
            if (_standaloneMode)
            {
                await InitializeStandalone();
            }
        }

        public ValueTask DisposeAsync()
        {
            // Returns a completed task when no standalone server exists.
            return _standaloneApp?.DisposeAsync() ?? ValueTask.CompletedTask;
        }

        internal async Task InitializeFromPrefs()
        {
            var prefs = await _prefsStore.GetUserPreferences();
            _mode = prefs.ApiMode;
            // Trimmed because each supplied key is trimmed before comparison; a stored " abc "
            // becomes "abc", which a header value "abc " then matches.
            _apiKey = prefs.ApiKey.Trim();
        }

        /// <summary>
        /// Checks three sources in order: X-Api-Key header, Basic Authorization header, apiKey
        /// query parameter. The first match returns true; a mismatch is logged and the next source
        /// is tried.
        /// </summary>
        internal bool CheckApiKeyAuthentication(IHeaderDictionary headers, IQueryCollection requestQuery)
        {
            var hasKeyPassed = headers.TryGetValue("X-Api-Key", out var apiKeyValues);
            if (hasKeyPassed)
            {
                // Any one of several header values may match; the comparison is case-sensitive.
                if (apiKeyValues.AsEnumerable().Any(k => k != null && k.Trim().Equals(_apiKey, StringComparison.InvariantCulture)))
                {
                    return true;
                }
                _log.LogWarning("X-Api-Key auth: invalid api key");
            }
            var authHeaders = headers.Authorization.AsEnumerable();
            var hasAuthHeader = authHeaders?.Any() ?? false;
            if (hasAuthHeader)
            {
                _log.LogInformation("Auth header found");
                // Only the first Authorization value starting with "Basic " (case-insensitive) is
                // checked; other schemes are ignored.
                var basicValue = authHeaders!.FirstOrDefault(h => h != null && h.StartsWith("Basic ", StringComparison.InvariantCultureIgnoreCase));
                if (basicValue != null)
                {
                    try
                    {
                        var decoded = Convert.FromBase64String(basicValue["Basic ".Length..].Trim());
                        // The decoded text is split on colons and only the last part is compared,
                        // so the user name is ignored: "admin:abc" gives "abc". Without a colon
                        // the whole decoded text is used.
                        var token = Encoding.UTF8.GetString(decoded).Split(':').LastOrDefault();
                        if (token != null && token.Trim().Equals(_apiKey, StringComparison.InvariantCulture))
                        {
                            return true;
                        }
                        _log.LogWarning("Basic auth: invalid API Key");
                    }
                    catch (Exception e)
                    {
                        // Invalid base64 throws, which is caught here, and checking continues with
                        // the query parameter.
                        _log.LogWarning("Unable to parse basic auth header: {e}", e);
                    }
                }
                else
                {
                    _log.LogWarning("Auth header doesn't contain basic auth information");
                }
            }

            if (requestQuery.TryGetValue("apiKey", out var apiKeyGetValues))
            {
                if (apiKeyGetValues.AsEnumerable().Any(k => k != null && k.Trim().Equals(_apiKey, StringComparison.InvariantCulture)))
                {
                    return true;
                }
                _log.LogWarning("apiKey param auth: invalid api key");
            }

            // The query source already logs its own mismatch, so this extra warning is logged only
            // when neither header was sent.
            if (!hasKeyPassed && !hasAuthHeader)
            {
                _log.LogWarning("No API key or Authorization header or apiKey get parameter found");
            }
            _log.LogWarning("Unauthorized access to API");
            return false;
        }
    }
}
