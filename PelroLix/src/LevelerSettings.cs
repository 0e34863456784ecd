/*
 * Per-weighting (A, C, Z) optional limit values and line offsets, plus a mode.
 */
namespace PelroLix;

public record LevelerSettings(
    decimal? LimitValueDbA,
    decimal? LimitValueDbC,
    decimal? LimitValueDbZ,
    decimal? LineOffsetDbA,
    decimal? LineOffsetDbC,
    decimal? LineOffsetDbZ,
    LevelerModes Mode);
