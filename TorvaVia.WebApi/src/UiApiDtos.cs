namespace TorvaVia.WebApi;

/// <summary>The sensor's supply voltage, the lowest one seen and the MCU temperature, with its highest.</summary>
public record SensorStateDto(float VccSensor, float VccSensorMin, int McuTemperature, int McuTemperatureMax, int OperatingTimeSeconds);
/// <summary>Sets the weather protection filter.</summary>
public record WeatherProtectionFilterRequest(string Mode);
/// <summary>A new version of the application and the state of its update.</summary>
public record UpdateDto(string AvailableVersion, bool SupportsUpdates = false, bool SelfUpdating = false, string? ManualUpdateInstructions = null, bool Running = false, string? Step = null, int? Progress = null, string? IssueDetails = null);
/// <summary>The answer to the privacy policy.</summary>
public record PrivacyPolicyRequest(bool Accepted);
/// <summary>Opens an address in the host's browser.</summary>
public record OpenUrlRequest(string Url);
