/*
 * Converts a value profile between its domain form and the list-based record kept by the file
 * store. Each limit entry maps field by field through FileSystemValueWithLimit, and both
 * directions build a new list in the source order.
 */
using PelroLix;

namespace TorvaVia.Core.Store.Measurements;

internal record FileSystemValueProfile : FileSystemItem
{
    public override int Version { get; init; } = Constants.CurrentValueProfileVersion;

    /// <summary>
    /// Starts empty, so a profile built without values converts to a domain profile with an empty
    /// list.
    /// </summary>
    public List<FileSystemValueWithLimit> LimitValues { get; set; } = [];

    internal static FileSystemValueProfile FromDomain(ValueProfile valueProfile)
    {
        return new()
        {
            LimitValues = [.. valueProfile.Values.Select(FileSystemValueWithLimit.FromDomain)]
        };
    }

    internal ValueProfile ToDomain()
    {
        return new ValueProfile(LimitValues.Select(value => value.ToDomain()).ToList());
    }
}

internal record FileSystemValueWithLimit(
    string ValueSpec,
    decimal? UpperLimit,
    decimal? UpperWarning,
    decimal? UpperNotification)
{
    public static FileSystemValueWithLimit FromDomain(ValueWithLimit domain)
    {
        return new FileSystemValueWithLimit(
            domain.ValueSpec,
            domain.UpperLimit,
            domain.UpperWarning,
            domain.UpperNotification);
    }

    public ValueWithLimit ToDomain()
    {
        return new ValueWithLimit(
            ValueSpec,
            UpperLimit,
            UpperWarning,
            UpperNotification
        );
    }
}
