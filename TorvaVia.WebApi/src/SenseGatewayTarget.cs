using Microsoft.Extensions.Options;
using MelriNex.SenseGateway.Client;
using ObraTo;

namespace TorvaVia.WebApi;

/// <summary>
/// Holds both gateway targets (the production `APIs:SenseGateway` and the dev
/// `APIs:SenseGatewayDev`) and which one is active, so it can be flipped at runtime
/// without restarting. A request-time service would read `SenseGatewayClientOptions` instead —
/// the client resolves the base URI per request.
/// </summary>
internal class SenseGatewayTarget
{
    private readonly SenseGatewayClientOptions _options;
    private readonly Uri _prod;
    private readonly Uri? _dev;

    public SenseGatewayTarget(IOptions<SenseGatewayClientOptions> options, IConfiguration config, IHostEnvironment env)
    {
        _options = options.Value;
        // The production URI is captured once here, before Use can overwrite BaseUri, so switching
        // back always restores it.
        _prod = _options.BaseUri;
        var dev = IsBeta(env) ? config["APIs:SenseGatewayDev"] : null;
        // An empty or missing dev entry, or a non-beta build, leaves no dev target; an invalid URI
        // throws here.
        _dev = string.IsNullOrEmpty(dev) ? null : new Uri(dev);
    }
    /// <summary>Pre-release versions and the Development environment are beta: they may point
    /// at the dev gateway.</summary>
    public static bool IsBeta(IHostEnvironment env) => DisplayVersion.IsPreRelease || env.IsDevelopment();
    public bool DevAvailable => _dev is not null;
    /// <summary>
    /// True only while the shared options point at the dev URI; with no dev target this is always
    /// false.
    /// </summary>
    public bool Dev => _dev is not null && _options.BaseUri == _dev;
    /// <summary>
    /// Asking for dev without a dev target falls back to production instead of failing.
    /// </summary>
    public void Use(bool dev) => _options.BaseUri = dev && _dev is not null ? _dev : _prod;
}
