/*
 * Positional record of an instance id and host name with owner details; the owner organization id
 * may be null.
 */
namespace MelriNex.SenseGateway.Models;

public record InstanceInfo(
    Guid Id,
    string HostName,
    string OwnerUserId,
    Guid? OwnerOrganizationId,
    string OwnerDisplayName);
