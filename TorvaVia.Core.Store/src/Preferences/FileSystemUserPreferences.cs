using TorvaVia.Core.Preferences;

namespace TorvaVia.Core.Store.Preferences;

internal record FileSystemUserPreferences : FileSystemItem {
    /// <summary>
    /// New records get the current format version. The init accessor on Version lets a deserialized
    /// record keep the version that was read from the file.
    /// </summary>
    private readonly int _version = Constants.CurrentUserPreferencesVersion;

    public override int Version { get => _version; init => _version = value; }
    public string AppLocale { get; init; }
    public bool PrivacyPolicyAccepted { get; init; }
    public Dictionary<Guid, Guid> MeasurementLastUsedLiveScreens { get; set; }
    public int ApiMode { get; set; }
    public int ApiPort { get; set; }
    public string ApiKey { get; set; }
    public int AutonomousMode { get; set; }
    public Guid? AutonomousModeMeasurementId { get; set; }
    public Guid? SenseGatewayInstanceId { get; set; }
    public Guid? SenseGatewayOrganizationId { get; set; }
    /// <summary>
    /// Read from and written to the domain property SenseGatewayApiKey, whose name differs from
    /// this one.
    /// </summary>
    public string SenseGatewayKey { get; set; }
    public bool SenseGatewayDev { get; set; }
    public string UpdateChannel { get; set; }
    public string OperatorPin { get; set; }
    public bool RemoteControlEnabled { get; set; }
    public bool LevelerBypass { get; set; }

    /// <summary>
    /// Takes twelve of the sixteen settings. OperatorPin, SenseGatewayDev, RemoteControlEnabled and
    /// LevelerBypass stay null or false unless an object initializer sets them.
    /// </summary>
    public FileSystemUserPreferences(
        string AppLocale,
        bool PrivacyPolicyAccepted,
        Dictionary<Guid, Guid> MeasurementLastUsedLiveScreens,
        int ApiMode,
        int ApiPort,
        string ApiKey,
        int AutonomousMode,
        Guid? AutonomousModeMeasurementId,
        Guid? SenseGatewayInstanceId,
        Guid? SenseGatewayOrganizationId,
        string SenseGatewayKey,
        string UpdateChannel
    ) {
        this.AppLocale = AppLocale;
        this.PrivacyPolicyAccepted = PrivacyPolicyAccepted;
        this.MeasurementLastUsedLiveScreens = MeasurementLastUsedLiveScreens;
        this.ApiMode = ApiMode;
        this.ApiPort = ApiPort;
        this.ApiKey = ApiKey;
        this.AutonomousMode = AutonomousMode;
        this.AutonomousModeMeasurementId = AutonomousModeMeasurementId;
        this.SenseGatewayInstanceId = SenseGatewayInstanceId;
        this.SenseGatewayOrganizationId = SenseGatewayOrganizationId;
        this.SenseGatewayKey = SenseGatewayKey;
        this.UpdateChannel = UpdateChannel;
    }

    /// <summary>
    /// The enum casts are unchecked, so a stored int with no matching member still converts. A port
    /// of zero or below falls back to the default: a stored 0 gives
    /// UserPreferences.Default.ApiPort, while a stored 8080 stays 8080.
    /// </summary>
    public UserPreferences ToDomain() {
        return new UserPreferences(
            AppLocale,
            PrivacyPolicyAccepted,
            MeasurementLastUsedLiveScreens,
            (UserPreferences.ApiModes)ApiMode,
            ApiPort > 0 ? ApiPort : UserPreferences.Default.ApiPort,
            ApiKey,
            (UserPreferences.AutonomousModes)AutonomousMode,
            AutonomousModeMeasurementId,
            SenseGatewayInstanceId,
            SenseGatewayOrganizationId,
            SenseGatewayKey,
            UpdateChannel
        ) {
            OperatorPin = OperatorPin,
            SenseGatewayDev = SenseGatewayDev,
            RemoteControlEnabled = RemoteControlEnabled,
            LevelerBypass = LevelerBypass,
        };
    }

    public static FileSystemUserPreferences FromDomain(UserPreferences domainPrefs) {
        return new FileSystemUserPreferences(
            domainPrefs.AppLocale,
            domainPrefs.PrivacyPolicyAccepted,
            domainPrefs.MeasurementLastUsedLiveScreens,
            (int)domainPrefs.ApiMode,
            domainPrefs.ApiPort,
            domainPrefs.ApiKey,
            (int)domainPrefs.AutonomousMode,
            domainPrefs.AutonomousModeMeasurementId,
            domainPrefs.SenseGatewayInstanceId,
            domainPrefs.SenseGatewayOrganizationId,
            domainPrefs.SenseGatewayApiKey,
            domainPrefs.UpdateChannel
        ) {
            OperatorPin = domainPrefs.OperatorPin,
            SenseGatewayDev = domainPrefs.SenseGatewayDev,
            RemoteControlEnabled = domainPrefs.RemoteControlEnabled,
            LevelerBypass = domainPrefs.LevelerBypass,
        };
    }
}
