using PelroLix;

namespace TorvaVia.Core.Store.Events;

/// <summary>
/// File-based representation of an <see cref="EventOrigin"/>. Stored as a single element under the
/// event's <c>Origin</c> property.
/// </summary>
internal record FileSystemEventOrigin(EventOriginKind Kind, string? UserId, string? UserName)
{
    /// <summary>
    /// Kind and both user fields are copied as they are, including null user fields.
    /// </summary>
    public EventOrigin ToDomain() => new(Kind, UserId, UserName);

    /// <summary>
    /// A null domain origin maps to null, which the event serializer then leaves out of the file.
    /// </summary>
    public static FileSystemEventOrigin? FromDomain(EventOrigin? domain)
        => domain is null ? null : new FileSystemEventOrigin(domain.Kind, domain.UserId, domain.UserName);
}
