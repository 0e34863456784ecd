namespace TorvaVia.WebApi;

/// <summary>Topic names of the /ws stream: the "type" of each event and what clients subscribe to.</summary>
internal static class UiApiTopics
{
    public const string Meter = "meter";
    public const string Live = "live";
    public const string Interval = "interval";
    public const string Leveler = "leveler";
    public const string Signature = "signature";
    public const string Sensor = "sensor";
    public const string Preview = "preview";
    public const string LevelerLink = "levelerLink";
    public const string Update = "update";
    public const string LevelerDevice = "levelerDevice";
    public const string LevelerNetwork = "levelerNetwork";
    public const string RemoteControl = "remoteControl";
}
