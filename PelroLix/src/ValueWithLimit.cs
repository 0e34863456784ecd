/*
 * Pairs a value spec such as "Leq_A_60" with three optional upper thresholds. The methods split
 * the spec at underscores into time constant, weighting and duration, and rank a measured value
 * against the thresholds.
 */
namespace PelroLix;

public record ValueWithLimit(
  string ValueSpec,
  decimal? UpperLimit,
  decimal? UpperWarning,
  decimal? UpperNotification
)
{
  public bool HasLimit => UpperLimit != null || UpperWarning != null || UpperNotification != null;

  public (string TimeConstant, string Weighting, int Duration) ParseValueSpec()
  {
    var parts = ValueSpec.Split('_');
    // Any spec that does not split into exactly three parts throws, and a non-numeric duration
    // makes int.Parse throw.
    if (parts.Length != 3)
      throw new ArgumentException("Invalid ValueSpec: " + ValueSpec);
    var time = parts[0];
    var weighting = parts[1];
    var duration = int.Parse(parts[2]);
    return (time, weighting, duration);
  }

  /// <summary>
  /// The duration is not parsed here, so a non-numeric third part does not throw.
  /// </summary>
  public (string TimeConstant, string Frequency) GetTimeAndWeighting()
  {
    var parts = ValueSpec.Split('_');
    if (parts.Length != 3)
      throw new ArgumentException("Invalid ValueSpec: " + ValueSpec);
    var time = parts[0];
    var weighting = parts[1];
    return (time, weighting);
  }

  public (string Name, string Weighting, bool Italic) GetDisplayValues()
  {
    var parts = ValueSpec.Split('_');
    if (parts.Length != 3)
      throw new ArgumentException("Invalid ValueSpec: " + ValueSpec);
    // Convert time string
    var name = parts[0].ToUpper() + " " + parts[2] + "'";
    // Convert weighting string
    var weighting = "dB" + parts[1];
    // Determine if italic
    var duration = int.Parse(parts[2]);
    // "Leq_A_60" gives "LEQ 60'", "dBA" and italic; "MaxF_A_1" gives "MAXF 1'" and no italic.
    var italic = parts[0].Equals("Leq", StringComparison.OrdinalIgnoreCase) && duration > 30;
    return (name, weighting, italic);
  }

  /// <summary>
  /// Checks go from the highest threshold down, and a null threshold never matches, so with limit
  /// 70 and warning 65 a value of 68 gives Warning.
  /// </summary>
  public WarningStates GetWarningState(decimal maxValue) =>
    maxValue switch
    {
      var max when max > UpperLimit => WarningStates.Limit,
      var max when max > UpperWarning => WarningStates.Warning,
      var max when max > UpperNotification => WarningStates.Notification,
      _ => WarningStates.Ok,
    };
}
