/*
 * Record of two status flags plus an ApiKey string that may be null.
 */
namespace MelriNex.SenseGateway.Models;

public record RegisterInstanceApiKeyResponse(
    bool TokenValid,
    bool RegistrationConfirmed,
    string? ApiKey);
