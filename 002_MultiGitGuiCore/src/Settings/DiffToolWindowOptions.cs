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

    public static DiffToolWindowPlacement CreateDefault() => new() { Width = DefaultWidth, Height = DefaultHeight };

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
