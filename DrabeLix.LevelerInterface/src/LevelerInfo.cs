namespace DrabeLix.LevelerInterface;

/// <summary>Identity of a leveler as reported by <c>*INFO?</c>.</summary>
public record LevelerInfo(string Type, string Version, string WifiMac, string EthernetMac);

/// <summary>Leveling state as reported by <c>*STATE?</c>.</summary>
public record LevelerState(
    int MeasurementCount,
    float Fenledex,
    bool Bypass,
    LevelerControlSource Source,
    string FenledexSource,
    TimeSpan? LastCalibration);

/// <summary>Current gain reduction and which channel set it, as reported by <c>*GAIN?</c>.</summary>
public record GainState(float GainReduction, LevelerControlSource Source);
