/*
 * Base record whose derived records can override the init-only Version.
 */
namespace TorvaVia.Core.Store;

internal record FileSystemItem
{
    public virtual int Version { get; init; }
}
