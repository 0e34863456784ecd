/*
 * Record of leveling statistics up to StatisticsTo: overall line level, gain-reduction range and
 * optional correlation figures.
 */
namespace TorvaVia.WebApi;

public record LevelingStatsDto(
    DateTimeOffset   StatisticsTo,
    decimal          LineLevelLeq,
    decimal          GainReductionMean,
    decimal          GainReductionMin,
    decimal          GainReductionMax,
    decimal?         LineCorrelationMean,
    decimal?         LineCorrelationMin,
    decimal?         LineCorrelationMax,
    LevelingCircuitDto StatsA,
    LevelingCircuitDto StatsC,
    LevelingCircuitDto StatsZ);
