namespace TorvaVia.Core.Store.Measurements;

/// <summary>
/// Stored form of the A, C and Z offsets, copied field for field.
/// </summary>
internal record FileSystemOffsets(decimal DbA, decimal DbC, decimal DbZ)
{
    public PelroLix.Offsets ToDomain() => new(DbA, DbC, DbZ);

    public static FileSystemOffsets FromDomain(PelroLix.Offsets domain) => new(domain.DbA, domain.DbC, domain.DbZ);
}
