using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Localization;
using MelriNex.SenseGateway.Client;
using TorvaVia.Core;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.Store;
using TorvaVia.Core.Telemetry;
using TorvaVia.Core.Uplink;
using TorvaVia.Core.Update;
using DrabeLix.LevelerInterface;

namespace TorvaVia.WebApi;

/// <summary>
/// Wires the TorvaVia platform into a host. The host supplies the configured sense
/// gateway URL and — as type arguments — the <see cref="IUpdater"/> and the <see cref="IFileExporter"/>.
/// </summary>
public static class TorvaViaHost
{
    /// <summary>
    /// Registers the TorvaVia services and returns the builder for the app.
    /// </summary>
    public static WebApplicationBuilder AddTorvaVia<TUpdater, TFileExporter>(this WebApplicationBuilder builder)
        where TUpdater : class, IUpdater
        where TFileExporter : class, IFileExporter
    {
        // Fails at startup when the production gateway URL is missing, rather than on the first
        // request.
        var senseGatewayBaseUri = builder.Configuration["APIs:SenseGateway"]
            ?? throw new InvalidOperationException("APIs:SenseGateway is not configured");
        // GetDirectoryName removes the trailing separator from BaseDirectory, so this resolves to
        // the Localization folder beside the binaries.
        var poPath = Path.Join(Path.GetDirectoryName(AppContext.BaseDirectory), "Localization");

        builder.Services.AddMemoryCache();
        // Portable object (.po) localization; the files live in the Localization folder beside the binaries.
        builder.Services.AddPortableObjectLocalization(
            options => options.ResourcesPath = Path.GetRelativePath(builder.Environment.ContentRootPath, poPath));
        // A non-generic IStringLocalizer resolves to the catalog rooted at this class.
        builder.Services.AddTransient<IStringLocalizer>(registered => registered.GetRequiredService<IStringLocalizerFactory>().Create(typeof(TorvaViaHost)));

        builder.Services.AddSingleton<LocaleSwitcher>();
        // Both registrations resolve to one LocaleSwitcher, so startup and interface callers share
        // the same instance.
        builder.Services.AddSingleton<ILocaleSwitcher>(registered => registered.GetRequiredService<LocaleSwitcher>());

        builder.Services.AddSenseGatewayClient(client => client.BaseUri = new Uri(senseGatewayBaseUri))
            .AddDrabeLixLevelerInterface()
            .AddTorvaViaCore<TUpdater, TFileExporter>()
            .AddTorvaViaFileSystemStore()
            .AddTorvaViaWebApi();

        builder.Logging.AddTelemetryLogger();
        return builder;
    }

    /// <summary>
    /// Initializes the TorvaVia state on startup.
    /// </summary>
    public static async Task InitializeTorvaVia(this WebApplication app)
    {
        // The store is initialized first, since core startup, the locale and preferences below all
        // read from it.
        await app.Services.GetRequiredService<IStoreInitializer>().Initialize();
        await app.Services.InitializeTorvaViaCore();
        await app.Services.GetRequiredService<LocaleSwitcher>().SetLocaleFromPrefs();
        var prefs = await app.Services.GetRequiredService<IUserPreferencesStore>().GetUserPreferences();
        // The saved preference picks the gateway before the uplink starts, so the uplink never
        // starts against the wrong target.
        app.Services.GetRequiredService<SenseGatewayTarget>().Use(prefs.SenseGatewayDev);
        await app.Services.GetRequiredService<IUplink>().Initialize();
        app.Services.GetRequiredService<ITelemetry>().RegisterStartup();
    }

    /// <summary>
    /// Maps the global API endpoints and the TorvaVia web UI. The SPA isn't embedded in the
    /// assembly; it's read from Spa:Root or, if that isn't configured, from the spa folder beside the binaries.
    /// </summary>
    public static WebApplication MapTorvaViaUi(this WebApplication app)
    {
        // Must run before the API endpoints are mapped so that socket upgrade requests reach them.
        app.UseWebSockets();
        // Endpoints first, so their API paths take priority over the SPA fallback below.
        app.MapTorvaViaWebApi();

        // Anything else under the API root still gets a JSON answer (404) instead of falling
        // through to the SPA fallback.
        app.Map("/api/{**path}", () => Results.NotFound());

        // Old UI shortcut: /app/<view>?... moved up one level to /<view>?.... Kept for
        // bookmarks and shared links.
        app.MapGet("/app/{**path}", (string path, HttpContext context) =>
            Results.Redirect("/" + path?.TrimStart('/', '\\') + context.Request.QueryString, permanent: false));

        // A relative Spa:Root is taken from the content root; when it is unset, the spa folder
        // beside the binaries is used.
        var spaRoot = app.Configuration["Spa:Root"];
        var root = spaRoot is null
            ? Path.Combine(AppContext.BaseDirectory, "spa")
            : Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, spaRoot));
        // Without index.html the fallback would have nothing to serve, so no static files or
        // fallback are registered and the API keeps working.
        if (!File.Exists(Path.Combine(root, "index.html")))
        {
            app.Logger.LogError("No SPA build at {SpaRoot}: the UI is not served (run `pnpm sense:build` before building)", root);
            return app;
        }
        var options = new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(root),
            OnPrepareResponse = context => context.Context.Response.Headers.CacheControl =
                context.Context.Request.Path.StartsWithSegments("/assets")
                    ? "public, max-age=31536000, immutable"
                    : "no-cache",
        };
        app.UseStaticFiles(options);
        // Shares the same options so the fallback index.html gets the same provider and no-cache
        // header.
        app.MapFallbackToFile("index.html", options);
        return app;
    }
}
