/*
 * Positional record pairing a template's id and name with its value profile.
 */
namespace MelriNex.SenseGateway.Models;

public record RemoteValueProfileTemplate(
    Guid Id,
    string Name,
    ValueProfile ValueProfile);
