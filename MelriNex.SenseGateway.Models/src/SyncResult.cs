/*
 * Three mutually exclusive outcomes with fixed values; Unchanged is the zero default.
 */
namespace MelriNex.SenseGateway.Models;

public enum SyncResult
{
    Unchanged = 0,
    Created = 1,
    Updated = 2,
}
