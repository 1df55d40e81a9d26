namespace MultiGitGui.Core.Settings;

/// <summary>
/// Placement of the diff tool's windows (difftool.window.json): one entry per window kind
/// (<see cref="DiffToolWindowKinds"/>), and <see cref="Default"/> for a kind that has none.
/// </summary>
public sealed class DiffToolWindowOptions
{
    public int SchemaVersion { get; set; } = 1;

    public DiffToolWindowPlacement Default { get; set; } = DiffToolWindowPlacementRules.CreateDefault();

    public Dictionary<string, DiffToolWindowPlacement> Windows { get; set; } = new(StringComparer.Ordinal);

    public DiffToolWindowOptions Clone() => new()
    {
        SchemaVersion = SchemaVersion,
        Default = Default.Clone(),
        Windows = Windows.ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal),
    };

    /// <summary>The placement stored for the kind, else the default one.</summary>
    public DiffToolWindowPlacement Resolve(string kind) =>
        Windows.TryGetValue(kind, out var placement) ? placement : Default;
}

/// <summary>
/// Keeps stored placements usable: a missing default is recreated, entries without a key or a
/// placement are dropped, and a size below the minimum falls back to the default size.
/// </summary>
public static class DiffToolWindowPlacementRules
{
    public const double DefaultWidth = 1200;
    public const double DefaultHeight = 800;
    public const double MinimumWidth = 400;
    public const double MinimumHeight = 300;

    /// <summary>How much of a restored window, in device-independent pixels, must stay on a screen.</summary>
    public const double VisibleMargin = 48;

    public static DiffToolWindowPlacement CreateDefault() => new() { Width = DefaultWidth, Height = DefaultHeight };

    /// <summary>The visible margin in physical pixels for a screen scaling; a non-positive scaling counts as 1.</summary>
    public static int MarginPixels(double scale) =>
        (int)Math.Ceiling(VisibleMargin * (scale > 0 ? scale : 1));

    /// <summary>
    /// True when a window's top-left corner (x, y) lies in some working area, allowing it up to the
    /// margin left of the area but requiring the margin inside its right and bottom edges and never
    /// above its top, so the title bar stays reachable.
    /// </summary>
    public static bool IsPositionOnAnyScreen(int x, int y, IReadOnlyList<PixelWorkingArea> areas, int marginPixels)
    {
        foreach (var area in areas)
        {
            if (x + marginPixels > area.X
                && x + marginPixels <= area.X + area.Width
                && y >= area.Y
                && y + marginPixels <= area.Y + area.Height)
            {
                return true;
            }
        }

        return false;
    }

    public static void Normalize(DiffToolWindowOptions options)
    {
        options.Default ??= CreateDefault();
        NormalizeSize(options.Default);
        options.Windows ??= new(StringComparer.Ordinal);
        foreach (var key in options.Windows.Keys.ToList())
        {
            if (string.IsNullOrWhiteSpace(key) || options.Windows[key] is null)
            {
                options.Windows.Remove(key);
                continue;
            }

            NormalizeSize(options.Windows[key]);
        }
    }

    private static void NormalizeSize(DiffToolWindowPlacement placement)
    {
        if (!double.IsFinite(placement.Width) || placement.Width < MinimumWidth)
        {
            placement.Width = DefaultWidth;
        }

        if (!double.IsFinite(placement.Height) || placement.Height < MinimumHeight)
        {
            placement.Height = DefaultHeight;
        }
    }
}
