namespace MelriNex.SenseGateway.Models;

/// <summary>
/// Gateway-side stream output for app-generated integration value state.
/// </summary>
/// <param name="IntegrationSecondsTarget">Requested integration duration in seconds.</param>
/// <param name="IntegrationSecondsReal">Real elapsed integration duration in seconds.</param>
/// <param name="LeqA">A-weighted Leq level in dBA.</param>
/// <param name="LeqC">C-weighted Leq level in dBC.</param>
/// <param name="LeqZ">Z-weighted Leq level in dBZ.</param>
/// <param name="MaxFA">A-weighted FAST maximum level in dBA.</param>
/// <param name="MaxFC">C-weighted FAST maximum level in dBC.</param>
/// <param name="MaxFZ">Z-weighted FAST maximum level in dBZ.</param>
public record StreamedLiveValueIntegration(int IntegrationSecondsTarget,
	double IntegrationSecondsReal,
	decimal LeqA,
	decimal LeqC,
	decimal LeqZ,
	decimal MaxFA,
	decimal MaxFC,
	decimal MaxFZ);

/// <summary>
/// Gateway-side stream output for app-generated leveler state.
/// </summary>
/// <param name="LevelerState">Numeric leveler state.</param>
/// <param name="Mode">Numeric leveler mode.</param>
/// <param name="Bypass">Whether the leveler is bypassed.</param>
/// <param name="LineLevelUpdated">Timestamp of the most recent line-level calculation, when available.</param>
/// <param name="GainReduction">Current gain reduction amount, when available.</param>
/// <param name="LineLevelDbA">Current A-weighted line-level calculation, when available.</param>
/// <param name="LineLevelDbC">Current C-weighted line-level calculation, when available.</param>
/// <param name="LineLevelDbZ">Current Z-weighted line-level calculation, when available.</param>
/// <param name="LineCorrelationA">Current A-weighted line correlation, when available.</param>
/// <param name="LineCorrelationC">Current C-weighted line correlation, when available.</param>
/// <param name="LineCorrelationZ">Current Z-weighted line correlation, when available.</param>
/// <param name="CompensatedRelevantFenledexA">Compensated relevant A-weighted FENLEDEX, when available.</param>
/// <param name="CompensatedRelevantFenledexC">Compensated relevant C-weighted FENLEDEX, when available.</param>
/// <param name="CompensatedRelevantFenledexZ">Compensated relevant Z-weighted FENLEDEX, when available.</param>
/// <param name="HeadroomBeforeGainReduction">Headroom before gain reduction, when available.</param>
/// <param name="DominantWeighting">Currently dominant weighting, when available.</param>
/// <param name="Panic">Whether panic mode has been triggered.</param>
public record StreamedLiveValueLevelerState(int LevelerState,
	int Mode,
	bool Bypass,
	DateTimeOffset? LineLevelUpdated,
	decimal? GainReduction,
	decimal? LineLevelDbA,
	decimal? LineLevelDbC,
	decimal? LineLevelDbZ,
	decimal? LineCorrelationA,
	decimal? LineCorrelationC,
	decimal? LineCorrelationZ,
	decimal? CompensatedRelevantFenledexA,
	decimal? CompensatedRelevantFenledexC,
	decimal? CompensatedRelevantFenledexZ,
	decimal? HeadroomBeforeGainReduction,
	char? DominantWeighting,
	bool Panic);
