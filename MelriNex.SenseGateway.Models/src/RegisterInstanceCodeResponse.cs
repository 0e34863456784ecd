/*
 * Record holding a confirmation link, an API key token and a ValidTo timestamp.
 */
namespace MelriNex.SenseGateway.Models;

public record RegisterInstanceCodeResponse(
    string ConfirmationLink,
    string ApiKeyToken,
    DateTimeOffset ValidTo);
