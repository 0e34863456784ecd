/*
 * Describes one widget on a live screen. The record holds an absolute grid rectangle. The widget
 * class stores size, thresholds and flags, plus display properties that are recomputed from an
 * underscore-separated key whenever the key is assigned, both in the constructor and later through
 * the setter.
 */
namespace TorvaVia.Core.LiveScreens;

public record WidgetPlacement(int X, int Y, int Width, int Height);

public class LiveScreenWidget
{
    /// <summary>
    /// Defaults are size 1, which the layout turns into a 3 x 2 span, no thresholds, and neither
    /// profile thresholds nor a trend graph.
    /// </summary>
    public LiveScreenWidget(string widgetKey) : this(widgetKey, 1, default, default, default, false, false)
    {
    }

    public LiveScreenWidget(string widgetKey, int size, decimal? notificationThreshold, decimal? warningThreshold, decimal? limitThreshold,
        bool applyThresholdsFromValueProfile, bool showTrendGraph)
    {
        _widgetKey = widgetKey;
        WidgetKey = widgetKey;
        Size = size;
        NotificationThreshold = notificationThreshold;
        WarningThreshold = warningThreshold;
        LimitThreshold = limitThreshold;
        ApplyThresholdsFromValueProfile = applyThresholdsFromValueProfile;
        ShowTrendGraph = showTrendGraph;
        /* Initialize other properties Except Key Properties */
        DisplayType = "Unknown";
        DisplaySubType = "Unknown";
        DisplaySubSubType = "Unknown";
        /* Update Key Properties including Final Properties */
        UpdateKeyCalculatedProperties();
    }

    public string WidgetKey
    {
        get => _widgetKey;
        set
        {
            _widgetKey = value;
            UpdateKeyCalculatedProperties();
        }
    }

    public int Size { get; set; }

    /// <summary>
    /// Grid placement (12 columns) of the widget on the screen;
    /// if absent, the widget is arranged on a legacy flow grid derived from <see cref="Size"/>.
    /// </summary>
    public WidgetPlacement? Placement { get; set; }

    public decimal? NotificationThreshold { get; set; }
    public decimal? WarningThreshold { get; set; }
    public decimal? LimitThreshold { get; set; }
    public bool ApplyThresholdsFromValueProfile { get; set; }
    public bool ShowTrendGraph { get; set; } = false;

    private string _widgetKey;
    public string DisplayType { get; private set; }

    public string DisplaySubType { get; private set; }

    public string? DisplaySubSubType { get; private set; }

    public string? ValueType { get; private set; }
    public string? Unit { get; private set; }

    public int? IntegrationSeconds { get; private set; }

    /// <summary>
    /// Splits the key on '_'. Part 0 becomes DisplayType, part 1 becomes DisplaySubType, and any
    /// remaining parts, rejoined with '_', become DisplaySubSubType. A key without an underscore
    /// has no part 1, so the indexing throws. Graph, Other and Leveler keep these parts as they are
    /// and have no value type, unit or integration. Numeric with four parts gets full parsing.
    /// Every other type falls back to Unknown subtypes, while DisplayType keeps the parsed text.
    /// </summary>
    private void UpdateKeyCalculatedProperties()
    {
        var widgetProperties = WidgetKey.Split('_');
        DisplayType = widgetProperties[0];
        DisplaySubType = widgetProperties[1];
        DisplaySubSubType = null;
        IntegrationSeconds = null;
        if (widgetProperties.Length > 2)
        {
            DisplaySubSubType = string.Join('_', widgetProperties.Skip(2));
        }

        switch (DisplayType)
        {
            case "Numeric":
                // A Numeric key needs exactly four parts. For example, "Numeric_60_Leq_A" gives
                // IntegrationSeconds 60, ValueType "Leq" and Unit "dBA", while
                // "Numeric_Current_Leq_A" leaves IntegrationSeconds null.
                if (widgetProperties.Length != 4)
                {
                    ResetToUnknown();
                    return;
                }

                break;
            case "Graph":
                ValueType = null;
                Unit = null;
                IntegrationSeconds = null;
                return;
            case "Other":
                ValueType = null;
                Unit = null;
                IntegrationSeconds = null;
                return;
            case "Leveler":
                ValueType = null;
                Unit = null;
                IntegrationSeconds = null;
                return;
            default:
                ResetToUnknown();
                return;
        }

        if (widgetProperties[1] == "Current")
        {
            IntegrationSeconds = null;
        }
        else
        {
            // Any second part other than "Current" must be an integer, otherwise int.Parse throws
            // a FormatException.
            IntegrationSeconds = int.Parse(widgetProperties[1]);
        }

        ValueType = widgetProperties[2];
        Unit = "dB" + widgetProperties[3];
    }

    /// <summary>
    /// DisplayType is left as parsed. IntegrationSeconds was already cleared before the switch, so
    /// it stays null on this path.
    /// </summary>
    private void ResetToUnknown()
    {
        DisplaySubType = "Unknown";
        DisplaySubSubType = "Unknown";
        ValueType = null;
        Unit = null;
    }
}
