/*
 * Mutable settings object whose primary-constructor parameters seed most properties. OperatorPin
 * starts null, and SenseGatewayDev, RemoteControlEnabled and LevelerBypass start false whatever is
 * passed in. Default gives the initial values: no locale, policy not accepted, API and autonomous
 * modes off, API port 8084, and no gateway ids, key or update channel.
 */
using ObraTo;

namespace TorvaVia.Core.Preferences;

public class UserPreferences(
    string? appLocale,
    bool privacyPolicyAccepted,
    Dictionary<Guid, Guid> measurementLastUsedLiveScreens,
    UserPreferences.ApiModes apiMode,
    int apiPort,
    string apiKey,
    UserPreferences.AutonomousModes autonomousMode,
    Guid? autonomousModeMeasurementId,
    Guid? senseGatewayInstanceId,
    Guid? senseGatewayOrganizationId,
    string? senseGatewayApiKey,
    string? updateChannel)
{
    public string? AppLocale { get; set; } = appLocale;
    public bool PrivacyPolicyAccepted { get; set; } = privacyPolicyAccepted;
    public string? OperatorPin { get; set; }
    public Dictionary<Guid, Guid> MeasurementLastUsedLiveScreens { get; set; } = measurementLastUsedLiveScreens;
    public int ApiPort { get; set; } = apiPort;
    public ApiModes ApiMode { get; set; } = apiMode;
    public string? ApiKey { get; set; } = apiKey;
    public AutonomousModes AutonomousMode { get; set; } = autonomousMode;
    public Guid? AutonomousModeMeasurementId { get; set; } = autonomousModeMeasurementId;
    public Guid? SenseGatewayInstanceId { get; set; } = senseGatewayInstanceId;
    public Guid? SenseGatewayOrganizationId { get; set; } = senseGatewayOrganizationId;
    public string? SenseGatewayApiKey { get; set; } = senseGatewayApiKey;
    public bool SenseGatewayDev { get; set; } = false;
    public string? UpdateChannel { get; set; } = updateChannel;
    public bool RemoteControlEnabled { get; set; } = false;
    public bool LevelerBypass { get; set; } = false;


    /// <summary>
    /// This is a property body rather than a cached field, so each read builds a new instance with
    /// its own empty dictionary and a newly generated 10-character alphanumeric API key.
    /// </summary>
    public static UserPreferences Default => new(
        null,
        false,
        new(),
        ApiModes.Off,
        8084,
        RandomStringGenerator.GetRandomAlphanumericString(10),
        AutonomousModes.Off,
        null,
        null,
        null,
        null,
        null
    );

    public enum ApiModes
    {
        Off = 0,
        ExternalLevelerOnly = 1,
        ReadControl = 2,
    }

    public enum AutonomousModes
    {
        Off = 0,
        AutoStartMeasurement = 10,
    }
}
