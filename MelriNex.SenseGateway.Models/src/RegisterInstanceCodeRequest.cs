/*
 * Record pairing a host name and instance id with an OS family value.
 */
using PelroLix;

namespace MelriNex.SenseGateway.Models;

public record RegisterInstanceCodeRequest(
    string HostName,
    Guid InstanceId,
    SenseInstanceOsFamily OsFamily);
