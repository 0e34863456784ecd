using PelroLix;

namespace TorvaVia.Core.Store.Measurements;

/// <summary>
/// Stored form of an excluded range, copied field for field.
/// </summary>
internal record FileSystemExcludedRange(Guid Id, DateTimeOffset From, DateTimeOffset To, string Comment)
{
    public ExcludedRange ToDomain() => new(Id, From, To, Comment);

    public static FileSystemExcludedRange FromDomain(ExcludedRange domain) => new(domain.Id, domain.From, domain.To, domain.Comment);
}
