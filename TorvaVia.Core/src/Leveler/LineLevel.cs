namespace TorvaVia.Core.Leveler;

/// <summary>
/// Line level Class.
/// </summary>
public record LineLevel(
    decimal? LevelA,
    decimal? LevelC,
    decimal? LevelZ
);
