/*
 * Carries an API key value, which may be null, as a record.
 */
namespace TorvaVia.WebApi;

public record ApiKeyDto(string? ApiKey);
