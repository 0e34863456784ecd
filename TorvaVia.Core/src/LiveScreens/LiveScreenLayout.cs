namespace TorvaVia.Core.LiveScreens;

public static class LiveScreenLayout
{
    /// <summary>
    /// Width of the grid in columns.
    /// </summary>
    public const int Columns = 12;

    /// <summary>
    /// Width and height (in columns/rows) corresponding to the legacy relative size values
    /// (size 1: 1/4 wide 1/3 tall, 2: 1/3 x 1/2, 3: 1/2 x 2/3, 4: 3/4 x 1) – within one module the grid was 12 x 6.
    /// </summary>
    public static (int Width, int Height) LegacySpan(int size) => size switch
    {
        2 => (4, 3),
        3 => (6, 4),
        4 => (9, 6),
        _ => (3, 2),
    };

    /// <summary>
    /// Inverse of <see cref="LegacySpan"/>: widths 3, 4, 6 and 9 map to sizes 1 to 4.
    /// </summary>
    public static int LegacySize(int width) => width switch
    {
        <= 3 => 1,
        <= 4 => 2,
        <= 6 => 3,
        _ => 4,
    };

    /// <summary>
    /// Returns absolute placements for the widgets: widgets with a stored placement keep it,
    /// the others are laid out flow-wise (the way fixed 12 x 6 modules were once filled) into
    /// the free cells, without changing the placement of the existing ones.
    /// </summary>
    public static List<WidgetPlacement> Arrange(IReadOnlyList<LiveScreenWidget> widgets)
    {
        // Every stored placement is reserved before flow placement starts, so auto-placed widgets
        // never cover a stored one, whatever the list order.
        var taken = widgets.Select(w => w.Placement).OfType<WidgetPlacement>().ToList();
        var result = new List<WidgetPlacement>(widgets.Count);

        foreach (var widget in widgets)
        {
            if (widget.Placement is { } stored)
            {
                result.Add(stored);
                continue;
            }

            var (width, height) = LegacySpan(widget.Size);
            var placement = FirstFree(taken, width, height);
            // Reserved at once, so the next widget without a placement goes around it.
            taken.Add(placement);
            result.Add(placement);
        }

        return result;
    }

    private static WidgetPlacement FirstFree(List<WidgetPlacement> taken, int width, int height)
    {
        // Rows have no upper bound, so a free spot is always found. The search goes row by row,
        // then left to right, and a width above 12 would never fit and loop forever.
        for (var y = 0; ; y++)
        {
            for (var x = 0; x + width <= Columns; x++)
            {
                var candidate = new WidgetPlacement(x, y, width, height);
                if (taken.Any(t => Overlap(t, candidate)))
                    continue;

                return candidate;
            }
        }
    }

    /// <summary>
    /// Half-open rectangles: widgets that only share an edge do not overlap.
    /// </summary>
    private static bool Overlap(WidgetPlacement a, WidgetPlacement b) =>
        a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;
}
