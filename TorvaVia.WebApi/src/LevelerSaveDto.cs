/*
 * Reports whether a leveler save was persisted, as a single flag.
 */
namespace TorvaVia.WebApi;

public record LevelerSaveDto(bool Persisted);
