/*
 * Maps leveler limits, line offsets and mode between the domain type and a file-storage record,
 * copying each field unchanged both ways.
 */
using PelroLix;

namespace TorvaVia.Core.Store.Measurements;

internal record FileSystemLevelerSettings(decimal? LimitValueDbA,
                                          decimal? LimitValueDbC,
                                          decimal? LimitValueDbZ,
                                          decimal? LineOffsetDbA,
                                          decimal? LineOffsetDbC,
                                          decimal? LineOffsetDbZ,
                                          LevelerModes Mode)
{
    /// <summary>
    /// Six nullable decimals share one type, so a reordered argument still compiles but swaps
    /// values; null stays null.
    /// </summary>
    public LevelerSettings ToDomain()
        => new(LimitValueDbA, LimitValueDbC, LimitValueDbZ, LineOffsetDbA, LineOffsetDbC, LineOffsetDbZ, Mode);

    public static FileSystemLevelerSettings FromDomain(LevelerSettings domain)
        => new(domain.LimitValueDbA, domain.LimitValueDbC, domain.LimitValueDbZ, domain.LineOffsetDbA, domain.LineOffsetDbC, domain.LineOffsetDbZ, domain.Mode);
}
