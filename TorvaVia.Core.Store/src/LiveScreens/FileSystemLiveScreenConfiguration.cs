/*
 * Converts live screen configurations between the domain model and the record form kept by the
 * store, and back. Each widget goes through a private overload, and its placement is split into
 * four nullable numbers that are rebuilt only when all four are present. Version is never set by
 * the mapping, so it keeps its initializer.
 */
using TorvaVia.Core.LiveScreens;

namespace TorvaVia.Core.Store.LiveScreens;

internal record FileSystemLiveScreenConfiguration : FileSystemItem
{
    /// <summary>
    /// Defaults to the current format number, so every record built by FromDomain carries the
    /// current version.
    /// </summary>
    public override int Version { get; init; } = Constants.CurrentLiveScreenConfigsVersion;

    /// <summary>
    /// A fresh Guid is drawn only when nothing sets Id afterwards; both mappings carry the existing
    /// Id across.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool IsBuiltIn { get; set; }
    public int SortOrder { get; set; }
    public List<FileSystemLiveScreenWidget> Widgets { get; set; } = new();

    internal static FileSystemLiveScreenConfiguration FromDomain(LiveScreenConfiguration liveScreen)
    {
        return new FileSystemLiveScreenConfiguration
        {
            Id = liveScreen.Id,
            Name = liveScreen.Name,
            IsBuiltIn = liveScreen.IsBuiltIn,
            SortOrder = liveScreen.SortOrder,
            Widgets = liveScreen
                .Widgets
                .Select(FromDomain)
                .ToList()
        };
    }

    internal LiveScreenConfiguration ToDomain()
    {
        return new LiveScreenConfiguration(Id, Name)
        {
            Id = Id,
            Name = Name,
            IsBuiltIn = IsBuiltIn,
            SortOrder = SortOrder,
            Widgets = Widgets
                .Select(ToDomain)
                .ToList()
        };
    }

    /// <summary>
    /// The record's positional order puts Size before WidgetKey; a null Placement leaves all four
    /// position values null.
    /// </summary>
    private static FileSystemLiveScreenWidget FromDomain(LiveScreenWidget liveScreenWidget)
    {
        return new FileSystemLiveScreenWidget(
            liveScreenWidget.Size,
            liveScreenWidget.WidgetKey,
            liveScreenWidget.NotificationThreshold,
            liveScreenWidget.WarningThreshold,
            liveScreenWidget.LimitThreshold,
            liveScreenWidget.ApplyThresholdsFromValueProfile,
            liveScreenWidget.ShowTrendGraph,
            liveScreenWidget.Placement?.X,
            liveScreenWidget.Placement?.Y,
            liveScreenWidget.Placement?.Width,
            liveScreenWidget.Placement?.Height
        );
    }

    /// <summary>
    /// Placement is rebuilt only when X, Y, Width and Height all have values, so X=1, Y=2, Width=3
    /// with Height missing yields a null Placement rather than a partial one.
    /// </summary>
    private static LiveScreenWidget ToDomain(FileSystemLiveScreenWidget fileSystemLiveScreenWidget)
    {
        return new LiveScreenWidget(
            fileSystemLiveScreenWidget.WidgetKey,
            fileSystemLiveScreenWidget.Size,
            fileSystemLiveScreenWidget.NotificationThreshold,
            fileSystemLiveScreenWidget.WarningThreshold,
            fileSystemLiveScreenWidget.LimitThreshold,
            fileSystemLiveScreenWidget.ApplyThresholdsFromValueProfile,
            fileSystemLiveScreenWidget.ShowTrendGraph)
        {
            Placement = fileSystemLiveScreenWidget switch
            {
                { X: {} x, Y: {} y, Width: {} w, Height: {} h } => new WidgetPlacement(x, y, w, h),
                _ => null
            }
        };
    }

    internal record FileSystemLiveScreenWidget(
        int Size,
        string WidgetKey,
        decimal? NotificationThreshold,
        decimal? WarningThreshold,
        decimal? LimitThreshold,
        bool ApplyThresholdsFromValueProfile,
        bool ShowTrendGraph,
        int? X = null,
        int? Y = null,
        int? Width = null,
        int? Height = null
    );
}
