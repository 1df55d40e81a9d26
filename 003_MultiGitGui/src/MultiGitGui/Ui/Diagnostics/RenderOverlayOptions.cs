/*
 * Turns an environment variable into Avalonia renderer debug overlays and applies them to a
 * top-level window. The variable is parsed once into Current, and Apply copies any non-empty
 * result onto the window's renderer diagnostics.
 */
using Avalonia.Controls;
using Avalonia.Rendering;

namespace MultiGitGui.Ui.Diagnostics;

public static class RenderOverlayOptions
{
    public const string EnvironmentVariableName = "MULTIGITGUI_RENDER_OVERLAY";

    public static string Description => Current == RendererDebugOverlays.None
        ? "none"
        : Current.ToString();

    public static RendererDebugOverlays Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return RendererDebugOverlays.None;
        }

        var overlays = RendererDebugOverlays.None;
        // Tokens are comma-separated, trimmed and matched case-insensitively, and their flags are
        // OR-ed together. Unknown tokens add nothing. Example: " FPS , graph,bogus" gives Fps |
        // LayoutTimeGraph | RenderTimeGraph.
        foreach (var raw in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            overlays |= raw.ToLowerInvariant() switch
            {
                "fps" or "1" => RendererDebugOverlays.Fps,
                "dirty" => RendererDebugOverlays.DirtyRects,
                "graph" => RendererDebugOverlays.LayoutTimeGraph | RendererDebugOverlays.RenderTimeGraph,
                "all" => RendererDebugOverlays.Fps | RendererDebugOverlays.DirtyRects |
                         RendererDebugOverlays.LayoutTimeGraph | RendererDebugOverlays.RenderTimeGraph,
                _ => RendererDebugOverlays.None
            };
        }

        return overlays;
    }

    public static void Apply(TopLevel topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        // With no overlays requested, the window's existing overlay setting is left untouched
        // rather than reset to None.
        if (Current != RendererDebugOverlays.None)
        {
            topLevel.RendererDiagnostics.DebugOverlays = Current;
        }
    }

    public static RendererDebugOverlays Current { get; } =
        Parse(Environment.GetEnvironmentVariable(EnvironmentVariableName));
}
