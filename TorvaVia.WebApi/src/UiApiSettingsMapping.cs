/*
 * Defines request records for value profile templates and live screens, and converts a live screen
 * widget DTO into the core widget model with its optional placement.
 */
namespace TorvaVia.WebApi;

public record ValueProfileTemplateRequest(string Name, ValueProfileDto ValueProfile);
public record LiveScreenRequest(string Name, List<LiveScreenWidgetDto> Widgets);
internal static class UiApiSettingsMapping
{
    public static TorvaVia.Core.LiveScreens.LiveScreenWidget ToModel(this LiveScreenWidgetDto w)
    {
        // A placement exists only when all four of X, Y, Width and Height are set; any single null
        // leaves it null.
        var placement = w is { X: { } x, Y: { } y, Width: { } ww, Height: { } h }
            ? new TorvaVia.Core.LiveScreens.WidgetPlacement(x, y, ww, h)
            : null;
        // With a placement, the width comes from its Width through LegacySize, and the DTO's Size
        // is ignored; without one, Size is used as given.
        var width = placement is null
            ? w.Size
            : TorvaVia.Core.LiveScreens.LiveScreenLayout.LegacySize(placement.Width);
        return new TorvaVia.Core.LiveScreens.LiveScreenWidget(
            w.WidgetKey,
            width,
            w.NotificationThreshold,
            w.WarningThreshold,
            w.LimitThreshold,
            w.ApplyThresholdsFromValueProfile,
            w.ShowTrendGraph) { Placement = placement };
    }
}
