/*
 * Record holding one circuit's line-level Leq, minimum and maximum, plus correlation figures that
 * may be absent.
 */
namespace TorvaVia.WebApi;

public record LevelingCircuitDto(
    decimal   LineLevelLeq,
    decimal   LineLevelMin,
    decimal   LineLevelMax,
    decimal?  LineFenledexCorrelationMean,
    decimal?  LineFenledexCorrelationMin,
    decimal?  LineFenledexCorrelationMax);
