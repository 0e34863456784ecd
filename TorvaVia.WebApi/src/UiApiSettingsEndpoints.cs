/*
 * Maps the settings screen's HTTP routes onto a route group. The handlers cover preferences
 * (language, operator PIN, autonomous mode, external API, update channel), the license list, and
 * value profile templates and live screens. Preference handlers read the whole UserPreferences
 * object, change some fields and save it back, and some then notify another service. Each write
 * checks its input first and returns a field error through Invalid before touching any store.
 * Missing entries give 404 and built-in entries give 409, as problem responses carrying a "code"
 * extension.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PelroLix;
using TorvaVia.API;
using TorvaVia.Core;
using TorvaVia.Core.LiveScreens;
using TorvaVia.Core.Meter;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.Update;
using TorvaVia.Core.ValueProfiles;

namespace TorvaVia.WebApi;

/// <summary>
/// The settings screen ("v2/settings") with its value profile templates and live screens.
/// </summary>
internal static partial class UiApiSettingsEndpoints
{
    /// <summary>
    /// Upper bound used separately for a widget's Y and its Height in the live screen check.
    /// </summary>
    private const int MaxRows = 48;

    /// <summary>
    /// Allowed values for the app locale; besides these, a null or empty locale is accepted and
    /// stored as null.
    /// </summary>
    private static readonly string[] Locales = { "en", "de", "fr" };

    /// <summary>
    /// The embedded JSON is read and deserialized on the first request for /licenses, and the same
    /// list is reused afterwards. With Lazy's default thread-safe mode, a missing resource throws
    /// from Value, and that exception is cached and thrown again on later calls.
    /// </summary>
    private static readonly Lazy<List<LicenseDto>> Licenses = new(() =>
    {
        using var stream = typeof(UiApiSettingsEndpoints).Assembly.GetManifestResourceStream("TorvaVia.WebApi.licenses.json")
            ?? throw new InvalidOperationException("licenses.json is missing");
        // A JSON document that is just null deserializes to null and becomes an empty list, so the
        // route always returns an array.
        return JsonSerializer.Deserialize<List<LicenseDto>>(stream) ?? new List<LicenseDto>();
    });

    /// <summary>
    /// Registers every route on the given group, so each path here is relative to the group's
    /// prefix.
    /// </summary>
    public static void MapSettingsEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/settings/language", async (IUserPreferencesStore prefs) =>
            Json(new LanguageDto((await prefs.GetUserPreferences()).AppLocale)));

        api.MapPut("/settings/language", async (UiBody<LanguageDto> body, IUserPreferencesStore prefs,
            IServiceProvider services) =>
        {
            // An empty string is treated like null, so both clear the stored locale instead of
            // failing the locale check.
            var locale = string.IsNullOrEmpty(body.Value.Locale) ? null : body.Value.Locale;
            if (locale is not null && !Locales.Contains(locale))
                return Invalid("locale", "One of " + string.Join(", ", Locales) + " or null.");

            var preferences = await prefs.GetUserPreferences();
            preferences.AppLocale = locale;
            await prefs.SaveUserPreferences(preferences);
            // The locale switcher is optional; when none is registered, only the stored preference
            // changes.
            services.GetService<ILocaleSwitcher>()?.SetLocale(locale);
            return Results.NoContent();
        });

        api.MapPut("/settings/operator-pin", async (UiBody<OperatorPinRequest> body,
            IUserPreferencesStore prefs, UiApiSession session) =>
        {
            // An empty PIN clears the stored one. A PIN that is not null must be 4 to 8 ASCII
            // digits; for example, "12a4" and "123" are rejected.
            var pin = string.IsNullOrEmpty(body.Value.Pin) ? null : body.Value.Pin;
            if (pin is not null && !PinFormat().IsMatch(pin))
                return Invalid("pin", "The Pin must be numeric and between 4 and 8 characters long.");

            var preferences = await prefs.GetUserPreferences();
            preferences.OperatorPin = pin;
            await prefs.SaveUserPreferences(preferences);
            // The response is the session created for the new PIN, or for an empty string when the
            // PIN was cleared.
            return Json(await session.CreateSession(pin ?? ""));
        });

        api.MapGet("/settings/autonomous-mode", async (IUserPreferencesStore prefs) =>
        {
            var preferences = await prefs.GetUserPreferences();
            return Json(new AutonomousModeDto(preferences.AutonomousMode, preferences.AutonomousModeMeasurementId));
        });

        api.MapPut("/settings/autonomous-mode", async (UiBody<AutonomousModeDto> body,
            IUserPreferencesStore prefs, IMeasurementStore store) =>
        {
            // Positional deconstruction of the request record into the mode and the optional
            // measurement id.
            var (mode, measurementId) = body.Value;

            // Any mode other than Off needs an existing measurement that isn't completed. A
            // missing id and a completed measurement both give the same error.
            if (mode != UserPreferences.AutonomousModes.Off)
            {
                var measurement = measurementId is { } id
                    ? await UiApiMeasurementEndpoints.GetMeasurementOrNull(store, id)
                    : null;
                if (measurement is null or { IsCompleted: true })
                    return Invalid("measurementId", "Please select a measurement.");
            }

            var preferences = await prefs.GetUserPreferences();
            preferences.AutonomousMode = mode;
            // The id is stored even when the mode is Off, so switching the mode off keeps
            // whatever id the body sent.
            preferences.AutonomousModeMeasurementId = measurementId;
            await prefs.SaveUserPreferences(preferences);
            return Results.NoContent();
        });

        api.MapPost("/settings/autonomous-mode/start", async (IUserPreferencesStore prefs,
            ISoundLevelMeter slm, UiLiveHub hub) =>
        {
            var preferences = await prefs.GetUserPreferences();
            // All four conditions must hold: a mode other than Off, a stored measurement id, a
            // stopped meter and an active sensor. Otherwise nothing is started and a 409
            // "cannot-start" is returned.
            if (preferences.AutonomousMode == UserPreferences.AutonomousModes.Off
                || preferences.AutonomousModeMeasurementId is not { } id
                || slm.State != RecordingState.Stopped
                || slm.ActiveSensor is null)
                return Problem(409, "cannot-start",
                    "Needs the autonomous mode on, a stopped meter and a connected sensor.");

            // Only SensorReadException becomes a 409 "sensor-error"; any other exception from
            // these calls is not caught here.
            try
            {
                await hub.WithoutPreview(async () =>
                {
                    // The stored measurement is set as current before the start call, and both run
                    // inside the callback given to hub.WithoutPreview.
                    await slm.SetCurrentMeasurement(id);
                    await slm.StartMeasurementAsync(RecordingStartedReason.UserInitiated);
                });
            }
            catch (SensorReadException)
            {
                return Problem(409, "sensor-error", "The sensor couldn't be read.");
            }
            return Results.NoContent();
        });

        api.MapGet("/settings/external-api", async (IUserPreferencesStore prefs, IHostEnvironment env) =>
        {
            var preferences = await prefs.GetUserPreferences();
            // ShowPort and the machine name are sent with the stored values so the client knows
            // whether the port field applies.
            return Json(new ExternalApiDto(preferences.ApiMode, preferences.ApiPort, preferences.ApiKey,
                ShowPort(env), Environment.MachineName));
        });

        api.MapPut("/settings/external-api", async (UiBody<ExternalApiRequest> body,
            IUserPreferencesStore prefs, IHostEnvironment env, IServiceProvider services) =>
        {
            var request = body.Value;
            // The length check counts every character, spaces included, so "      " (six spaces)
            // passes.
            if (request.ApiKey is null or { Length: < 6 })
                return Invalid("apiKey", "At least 6 characters.");
            // A null port matches neither bound and passes here, and the default port is stored
            // for it further down.
            if (ShowPort(env) && request.Port is < 1 or > 65535)
                return Invalid("port", "1 to 65535.");

            var preferences = await prefs.GetUserPreferences();
            // On the web tile the port isn't shown and keeps its value.
            if (ShowPort(env))
                preferences.ApiPort = request.Port ?? UserPreferences.Default.ApiPort;
            preferences.ApiKey = request.ApiKey;
            preferences.ApiMode = request.Mode;
            await prefs.SaveUserPreferences(preferences);
            // The external API is reinitialized only after the save and only when such a service
            // is registered.
            if (services.GetService<ITorvaViaAPI>() is { } externalApi)
                await externalApi.ReinitializeAfterConfigChange();
            return Results.NoContent();
        });

        api.MapGet("/settings/update-channel", async (IUserPreferencesStore prefs) =>
            Json(new UpdateChannelDto((await prefs.GetUserPreferences()).UpdateChannel == "beta")));

        api.MapPut("/settings/update-channel", async (UiBody<UpdateChannelDto> body,
            IUserPreferencesStore prefs, IUpdateWorker updateWorker) =>
        {
            var preferences = await prefs.GetUserPreferences();
            preferences.UpdateChannel = body.Value.Beta ? "beta" : "stable";
            await prefs.SaveUserPreferences(preferences);
            // The update check runs after the new channel is saved and is awaited before the 204
            // is sent.
            await updateWorker.ManualCheckForUpdates();
            return Results.NoContent();
        });

        // The license list, kept as JSON in the assembly (licenses.json).
        api.MapGet("/licenses", () => Json(Licenses.Value));

        // The guid route constraint means a non-GUID id does not match this route at all.
        api.MapGet("/value-profile-templates/{id:guid}", async (Guid id, IValueProfileTemplateStore templates) =>
        {
            var template = await templates.GetValueProfileTemplate(id);
            return template is null ? TemplateNotFound() : Json(UiApiEditMapping.ToDto(template));
        });

        api.MapPost("/value-profile-templates", async (UiBody<ValueProfileTemplateRequest> body,
            IValueProfileTemplateStore templates) =>
        {
            // Validation comes first, so no template is created from a bad body; the stored name
            // is trimmed and the id is always new.
            if (Validate(body.Value) is { } invalid) return invalid;

            var template = new ValueProfileTemplate(Guid.NewGuid(), body.Value.Name.Trim(), false,
                UiApiEditMapping.ToModel(body.Value.ValueProfile));
            await templates.CreateValueProfileTemplate(template);
            // Answers 201 with the generated id in the body.
            return Results.Json(new CreatedDto(template.Id), UiApiJson.Options, statusCode: 201);
        });

        api.MapPut("/value-profile-templates/{id:guid}", async (Guid id,
            UiBody<ValueProfileTemplateRequest> body, IValueProfileTemplateStore templates) =>
        {
            // The existence and built-in checks run before the body is validated, so an unknown id
            // gives 404 even when the body is also invalid.
            if (await EditableTemplate(id, templates) is { } blocked) return blocked;
            if (Validate(body.Value) is { } invalid) return invalid;

            await templates.UpdateValueProfileTemplate(new ValueProfileTemplate(
                id, body.Value.Name.Trim(), false, UiApiEditMapping.ToModel(body.Value.ValueProfile)));
            return Results.NoContent();
        });

        api.MapDelete("/value-profile-templates/{id:guid}", async (Guid id,
            IValueProfileTemplateStore templates) =>
        {
            if (await EditableTemplate(id, templates) is { } blocked) return blocked;
            await templates.DeleteValueProfileTemplate(id);
            return Results.NoContent();
        });

        api.MapGet("/live-screens/{id:guid}", async (Guid id, ILiveScreenConfigurationStore screens) =>
        {
            var screen = await screens.GetLiveScreenConfigurationById(id);
            return screen is null ? LiveScreenNotFound() : Json(UiApiMapping.ToDto(screen));
        });

        api.MapPost("/live-screens", async (UiBody<LiveScreenRequest> body, ILiveScreenConfigurationStore screens) =>
        {
            if (Validate(body.Value) is { } invalid) return invalid;

            // The widgets go through UiApiSettingsMapping.ToModel in request order.
            var screen = new LiveScreenConfiguration(Guid.NewGuid(), body.Value.Name.Trim())
            {
                Widgets = body.Value.Widgets.Select(w => UiApiSettingsMapping.ToModel(w)).ToList(),
            };
            await screens.CreateLiveScreenConfiguration(screen);
            return Results.Json(new CreatedDto(screen.Id), UiApiJson.Options, statusCode: 201);
        });

        api.MapPut("/live-screens/{id:guid}", async (Guid id, UiBody<LiveScreenRequest> body,
            ILiveScreenConfigurationStore screens) =>
        {
            // The loaded screen is changed in place and then passed to the update. Lookup and the
            // built-in check come before body validation, as for templates.
            var screen = await screens.GetLiveScreenConfigurationById(id);
            if (screen is null) return LiveScreenNotFound();
            if (screen.IsBuiltIn) return BuiltIn();
            if (Validate(body.Value) is { } invalid) return invalid;

            screen.Name = body.Value.Name.Trim();
            screen.Widgets = body.Value.Widgets.Select(w => UiApiSettingsMapping.ToModel(w)).ToList();
            await screens.UpdateLiveScreenConfiguration(screen);
            return Results.NoContent();
        });

        api.MapDelete("/live-screens/{id:guid}", async (Guid id, ILiveScreenConfigurationStore screens) =>
        {
            var screen = await screens.GetLiveScreenConfigurationById(id);
            if (screen is null) return LiveScreenNotFound();
            if (screen.IsBuiltIn) return BuiltIn();
            await screens.DeleteLiveScreenConfiguration(id);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Anchored at both ends, so the whole string must be 4 to 8 digits.
    /// </summary>
    [GeneratedRegex("^[0-9]{4,8}$")]
    private static partial Regex PinFormat();

    /// <summary>
    /// Anchored list of allowed widget keys. A numeric key combines Current or one of the listed
    /// numbers with Leq or MaxF and one letter from A, C and Z, as in "Numeric_60_MaxF_C".
    /// </summary>
    [GeneratedRegex("^(Numeric_(Current|3|5|10|30|60|180|300|600|900|1800|3600)_(Leq|MaxF)_[ACZ]|Graph_Spectrum|Graph_History_(Today|LastHour)|Leveler_(GainReduction|Correlation)|Other_LastInterval)$")]
    private static partial Regex WidgetKeyFormat();

    // ---------------------------------------------------------------------------------------------

    /// <summary>
    /// The browser build, where the port isn't the user's to choose.
    /// </summary>
    internal static bool IsWebServer(IHostEnvironment env) =>
        env.ApplicationName == "TorvaVia.App.Browser";

    /// <summary>
    /// The port is shown and validated on every host except the browser build.
    /// </summary>
    private static bool ShowPort(IHostEnvironment env) => !IsWebServer(env);

    /// <summary>
    /// Returns null when the template exists and is not built in; otherwise it returns the 404 or
    /// 409 result, and callers stop on any non-null value.
    /// </summary>
    private static async Task<IResult?> EditableTemplate(Guid id, IValueProfileTemplateStore templates)
    {
        var template = await templates.GetValueProfileTemplate(id);
        if (template is null) return TemplateNotFound();
        return template.IsBuiltIn ? BuiltIn() : null;
    }

    /// <summary>
    /// After the name and profile checks, the result of UiApiEditEndpoints.Validate is returned
    /// unchanged: null when the profile passes, an error result otherwise.
    /// </summary>
    private static IResult? Validate(ValueProfileTemplateRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return Invalid("name", "Required.");
        if (request.ValueProfile is null) return Invalid("valueProfile", "Required.");
        return UiApiEditEndpoints.Validate(request.ValueProfile);
    }

    // The live screen page's own checks: the grid is 12 columns by MaxRows rows.
    private static IResult? Validate(LiveScreenRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return Invalid("name", "Required.");
        if (request.Widgets is null) return Invalid("widgets", "Required.");

        // The first failing widget ends the loop, and its index is part of the field name, for
        // example "widgets[2].size".
        for (var i = 0; i < request.Widgets.Count; i++)
        {
            var w = request.Widgets[i];
            // A null key is matched as the empty string, which the pattern rejects.
            if (!WidgetKeyFormat().IsMatch(w.WidgetKey ?? "")) return Invalid($"widgets[{i}].widgetKey", "Unknown widget.");
            if (w.Size is < 1 or > 4) return Invalid($"widgets[{i}].size", "1 to 4.");

            // Counts the placement fields that are set. Either none (the widget has no position)
            // or all four are accepted; two or three set fields are rejected.
            var placed = new[] { w.X, w.Y, w.Width, w.Height }.Count(v => v.HasValue);
            if (placed is not (0 or 4)) return Invalid($"widgets[{i}]", "x, y, width and height together.");
            // With 12 columns, X = 10 and Width = 4 add up to 14 and are rejected, while X = 8 and
            // Width = 4 fit. The nullable sums are safe here because all four values are set.
            if (placed == 4 &&
                (w.X is < 0 or > 11 || w.Width is < 1 or > LiveScreenLayout.Columns || w.X + w.Width > LiveScreenLayout.Columns
                 || w.Y is < 0 or > MaxRows || w.Height is < 1 or > MaxRows))
                return Invalid($"widgets[{i}]", $"Inside the grid of {LiveScreenLayout.Columns} columns and {MaxRows} rows.");
        }
        return null;
    }

    private static IResult TemplateNotFound() =>
        Problem(404, "value-profile-template-not-found", "Unknown value profile template.");

    private static IResult LiveScreenNotFound() =>
        Problem(404, "live-screen-not-found", "Unknown live screen.");

    /// <summary>
    /// Shared by templates and live screens, so both answer a change to a built-in entry with the
    /// same 409 code.
    /// </summary>
    private static IResult BuiltIn() =>
        Problem(409, "built-in", "Built-in entries are read only.");

    /// <summary>
    /// Uses the edit endpoints' error builder, so settings field errors have the same shape as
    /// theirs.
    /// </summary>
    private static IResult Invalid(string field, string message) =>
        UiApiEditEndpoints.Invalid(field, message);

    /// <summary>
    /// Uses UiApiJson.Options so these bodies are serialized with the same settings as the rest of
    /// the UI API.
    /// </summary>
    private static IResult Json(object value) =>
        Results.Json(value, UiApiJson.Options);

    /// <summary>
    /// Builds a problem details response and adds a "code" extension holding the given code string.
    /// </summary>
    private static IResult Problem(int status, string code, string detail) =>
        Results.Problem(detail, statusCode: status,
            extensions: new Dictionary<string, object?> { ["code"] = code });
}
