/*
 * Registers the UI API's singleton services and maps its HTTP endpoints under one route group.
 * Each request in the group first goes through a filter: it rejects cross-origin calls with 403,
 * then requires an authorized operator session unless the endpoint carries
 * OpenForLiveScreenAttribute metadata. Handlers read the active measurement, preferences, live
 * screens and leveler, and return JSON built with shared serializer options. Errors go out as
 * problem responses with a machine-readable "code" extension. The other endpoint classes add their
 * routes to the same group, so the filter covers them too.
 */
using System.Globalization;
using TorvaVia.Core;
using TorvaVia.Core.Leveler;
using TorvaVia.Core.LiveScreens;
using TorvaVia.Core.Preferences;
using ObraTo;

namespace TorvaVia.WebApi;

public static class UiApiEndpoints
{
    public const string BasePath = "/api/ui/v1";

    /// <summary>
    /// Singleton registration means every request, and the WebSocket handler, resolves the same
    /// instance of each service.
    /// </summary>
    public static IServiceCollection AddTorvaViaWebApi(this IServiceCollection services)
    {
        services.AddSingleton<UiApiSession>();
        services.AddSingleton<UiLiveHub>();
        services.AddSingleton<UiUpdateRunner>();
        services.AddSingleton<UiCloudRegistration>();
        services.AddSingleton<SenseGatewayTarget>();
        return services;
    }

    public static IEndpointRouteBuilder MapTorvaViaWebApi(this IEndpointRouteBuilder app)
    {
        // This filter runs for every route in the group, including those added at the end by the
        // other endpoint classes and the fallback.
        var api = app.MapGroup(BasePath)
            .AddEndpointFilter(async (context, next) =>
            {
                // The origin check comes before the session check, so even endpoints open for live
                // screens refuse foreign origins.
                if (!IsSameOrigin(context.HttpContext.Request))
                    return Problem(403, "cross-origin", "Requests from other websites are not allowed.");

                // Open endpoints are marked through endpoint metadata, so a route without
                // WithMetadata(new OpenForLiveScreenAttribute()) always needs a session.
                var openForLiveScreen = context.HttpContext.GetEndpoint()?.Metadata.GetMetadata<OpenForLiveScreenAttribute>() != null;
                if (!openForLiveScreen
                    && !await context.HttpContext.RequestServices.GetRequiredService<UiApiSession>().IsAuthorized(context.HttpContext))
                    return Problem(401, "operator-pin-required", "This needs an operator PIN session (POST /session).");

                return await next(context);
            });

        api.MapGet("/system", async (IUserPreferencesStore prefs, UiApiSession session, IHostEnvironment env) =>
        {
            var preferences = await prefs.GetUserPreferences();
            var capabilities = new CapabilitiesDto(
                Measurement: true,
                Reports: true,
                Calibration: true,
                SensorFitCheck: true,
                Firmware: true,
                PinningSettings: !UiApiSettingsEndpoints.IsWebServer(env),
                Forwarding: true,
                Backup: true,
                Maintenance: true,
                Update: true,
                Tray: true);
            return Json(new SystemDto(
                Version: DisplayVersion.GetProductAndDisplayVersion(),
                Mode: UiApiSettingsEndpoints.IsWebServer(env) ? "server" : "desktop",
                AppLocale: preferences.AppLocale ?? (CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName,
                PinSet: await session.GetPin() is not null,
                PrivacyPolicyAccepted: preferences.PrivacyPolicyAccepted,
                Capabilities: capabilities,
                Beta: SenseGatewayTarget.IsBeta(env)));
        }).WithMetadata(new OpenForLiveScreenAttribute());

        api.MapPost("/session", async (SessionRequest request, UiApiSession session) =>
        {
            var dto = await session.CreateSession(request.Pin);
            return dto is null ? Problem(401, "operator-pin-wrong", "Wrong operator PIN.") : Json(dto);
        }).WithMetadata(new OpenForLiveScreenAttribute());

        // There is no handler logic: the request reaches this point only after the filter
        // authorized it, so 204 confirms a valid session and 401 comes from the filter.
        api.MapGet("/session", () => Results.NoContent());

        api.MapGet("/meter", (UiLiveHub hub) => Json(hub.MeterSnapshot()))
            .WithMetadata(new OpenForLiveScreenAttribute());

        api.MapGet("/measurements/current", async (ISoundLevelMeter slm, IUserPreferencesStore prefs) =>
        {
            if (slm.CurrentMeasurement is not { } measurement)
                return NoCurrentMeasurement();

            var lastUsed = (await prefs.GetUserPreferences()).MeasurementLastUsedLiveScreens;
            // Stays null when no map is stored or the measurement has no entry.
            Guid? liveScreenId = lastUsed is not null && lastUsed.TryGetValue(measurement.Id, out var usedId) ? usedId : null;

            return Json(new CurrentMeasurementDto(
                Id: measurement.Id,
                Name: measurement.Name,
                DayBoundary: measurement.DayBoundary.ToString("HH:mm"),
                ValueProfile: measurement.ValueProfile is { } valueProfile ? valueProfile.ToDto() : null,
                LiveScreenId: liveScreenId));
        }).WithMetadata(new OpenForLiveScreenAttribute());

        api.MapGet("/measurements/current/today", async (ISoundLevelMeter slm, IMeasurementAnalysis analysis) =>
        {
            if (slm.CurrentMeasurement is not { } measurement)
                return NoCurrentMeasurement();

            // Picks the day through the measurement's day boundary rather than the plain calendar
            // date.
            var today = TimeHelper.GetMeasurementDate(WallClock.Now, measurement.DayBoundary);
            var day = await analysis.GetMeasurementDayBundle(measurement.Id, today);
            return Json(day.ToDaySeriesDto(today));
        }).WithMetadata(new OpenForLiveScreenAttribute());

        api.MapPut("/measurements/current/live-screen", async (
            LiveScreenSelectionRequest request,
            ISoundLevelMeter slm,
            IUserPreferencesStore prefs,
            ILiveScreenConfigurationStore liveScreens) =>
        {
            if (slm.CurrentMeasurement is not { } measurement)
                return NoCurrentMeasurement();
            // Checks that the screen exists before storing it, so preferences never point at an
            // unknown live screen.
            if (await liveScreens.GetLiveScreenConfigurationById(request.LiveScreenId) is null)
                return Problem(404, "live-screen-not-found", "Unknown live screen.");

            var preferences = await prefs.GetUserPreferences();
            // Creates the map on first use; a later selection for the same measurement overwrites
            // its entry.
            preferences.MeasurementLastUsedLiveScreens ??= [];
            preferences.MeasurementLastUsedLiveScreens[measurement.Id] = request.LiveScreenId;
            await prefs.SaveUserPreferences(preferences);
            return Results.NoContent();
        }).WithMetadata(new OpenForLiveScreenAttribute());

        api.MapGet("/live-screens", async (ILiveScreenConfigurationStore liveScreens) =>
            Json((await liveScreens.GetLiveScreenConfigurations())
                .OrderBy(c => c.SortOrder)
                .Select(c => c.ToDto())
                .ToList()))
            .WithMetadata(new OpenForLiveScreenAttribute());

        api.MapGet("/leveler", (ILeveler leveler) => Json(leveler.ToDto()))
            .WithMetadata(new OpenForLiveScreenAttribute());

        api.Map("/ws", async (HttpContext context, UiLiveHub hub, IHostApplicationLifetime lifetime) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
                return Problem(400, "websocket-required", "Connect with a WebSocket.");

            // The token ends when the client disconnects or the application begins stopping,
            // whichever comes first.
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await hub.Run(socket, ended.Token);
            // The socket has already taken over the connection, so no HTTP body is written.
            return Results.Empty;
        }).WithMetadata(new OpenForLiveScreenAttribute());

        UiApiMeasurementEndpoints.MapMeasurementEndpoints(api);
        UiApiEditEndpoints.MapEditEndpoints(api);
        UiApiSettingsEndpoints.MapSettingsEndpoints(api);
        UiApiDeviceEndpoints.MapDeviceEndpoints(api);
        UiApiCalibrationEndpoints.MapCalibrationEndpoints(api);

        // Fallback routes have the lowest priority, so this catches only unmatched paths under the
        // base path; without a session the filter answers 401 first.
        api.MapFallback("{**path}", () => Problem(404, "not-found", "Unknown UI API endpoint."));
        return app;
    }

    /// <summary>
    /// Every JSON response uses UiApiJson.Options, so all endpoints share the same serialization
    /// settings.
    /// </summary>
    private static IResult Json(object value) => Results.Json(value, UiApiJson.Options);

    internal static bool IsSameOrigin(HttpRequest request)
    {
        var origin = request.Headers.Origin.ToString();
        if (string.IsNullOrEmpty(origin)) return true;
        return Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            && string.Equals(uri.Authority, request.Host.Value, StringComparison.OrdinalIgnoreCase);
    }

    private static IResult NoCurrentMeasurement() =>
        Problem(404, "no-current-measurement", "No measurement is active.");

    /// <summary>
    /// The code extension gives the client a stable key, while detail holds the readable message.
    /// </summary>
    private static IResult Problem(int status, string code, string detail) =>
        Results.Problem(detail, statusCode: status, extensions: new Dictionary<string, object?> { ["code"] = code });
}
