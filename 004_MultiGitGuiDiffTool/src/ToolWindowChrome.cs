using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using MultiGitGui.Ui.Input;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.DiffTool;

/// <summary>
/// Slim toolbar/status chrome for the top-level diff window. The cross-platform approximation of
/// a unified title bar: a thin drag strip with the collapse + theme toggles, segmented Locator
/// controls, and small rounded-pill status chips.
/// </summary>
internal static class ToolWindowChrome
{
    /// <summary>Resolves a theme brush by resource key, falling back when undefined.</summary>
    public static IBrush ThemeBrush(string key, IBrush fallback)
    {
        // Application.Current is null outside a running app, and a key can resolve to a non-brush
        // resource; both cases return the fallback, so callers always get a usable brush.
        if (Application.Current?.TryFindResource(key, out var value) == true
            && value is IBrush brush)
        {
            return brush;
        }

        return fallback;
    }

    /// <summary>Loads the application icon from the embedded assets, or <see langword="null"/> when it cannot be read.</summary>
    internal static WindowIcon? CreateWindowIcon()
    {
        try
        {
            // Any failure to open or parse the embedded asset is swallowed and yields no icon, so
            // a missing or unreadable asset leaves the window on the platform default icon instead
            // of failing construction.
            using var stream = Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://MultiGitGuiDiff/Assets/app.ico"));
            return new WindowIcon(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Slim title-bar strip carrying the collapse + theme buttons, mirroring the status-bar strip.
    /// </summary>
    public static Border CreateStrip()
    {
        return new Border
        {
            Background = ThemeBrush("MggSurfaceAltBrush", Brushes.Transparent),
            BorderBrush = ThemeBrush("MggBorderBrush", Brushes.Gray),
            BorderThickness = new(0, 0, 0, 1),
            Padding = new(6, 4),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
    }

    /// <summary>Compact icon button that toggles collapse/expand and reports the action via tooltip.</summary>
    public static Button CreateCollapseButton(ILocalizationService localization)
    {
        // Both glyphs are declared before UpdateTip so the local function can capture them; they
        // are assigned before its first call.
        PathIcon? collapsedGlyph = null;
        PathIcon? expandedGlyph = null;

        void UpdateTip(Button current)
        {
            // The hidden collapsed chevron means the view is expanded, so the tip names the action
            // the next click performs, not the current state.
            ToolTip.SetTip(current, PlatformKeyGestureText.LocalizeGesturesInText(localization.Get(collapsedGlyph!.IsVisible
                ? "DiffEditorToolbarExpand"
                : "DiffEditorToolbarCollapse")));
        }

        // The collapsed glyph starts hidden, so the button opens in the expanded state; if the
        // chevron resources are missing, Data is null and the icon draws nothing.
        collapsedGlyph = new PathIcon { Theme = IconTheme("MggIconLarge"), Data = IconGeometry("MggIconChevronDown")!, IsVisible = false };
        expandedGlyph = new PathIcon { Theme = IconTheme("MggIconLarge"), Data = IconGeometry("MggIconChevronUp")! };

        var button = new Button
        {
            Classes = { "icon" },
            Content = new Panel { Children = { expandedGlyph, collapsedGlyph } },
        };

        // The two glyphs are flipped together, so exactly one stays visible and the tooltip reads
        // the new state afterwards.
        button.Click += (_, _) =>
        {
            expandedGlyph.IsVisible = !expandedGlyph.IsVisible;
            collapsedGlyph.IsVisible = !collapsedGlyph.IsVisible;
            UpdateTip(button);
        };

        // The initial tooltip is set once so it is present before the first click.
        UpdateTip(button);
        return button;
    }

    /// <summary>Segmented track that hosts a set of <c>MggSegmentedControl</c> items.</summary>
    public static (Border host, StackPanel items) CreateSegmentedTrack()
    {
        // Auto-size (no MinWidth) so the track hugs its toggles and lets the status chip claim the
        // remaining toolbar width — otherwise the generous minimum crowds the path.
        var items = new StackPanel { Orientation = Orientation.Horizontal };
        var host = new Border
        {
            Background = ThemeBrush("MggHoverOverlayBrush", Brushes.Transparent),
            Padding = new(2),
            CornerRadius = new(6),
            VerticalAlignment = VerticalAlignment.Center,
            Child = items,
        };

        return (host, items);
    }

    /// <summary>Radio toggle styled as a single segment within an <see cref="CreateSegmentedTrack"/>.</summary>
    public static RadioButton CreateSegmentItem(string text, string group, bool isChecked)
    {
        var radio = new RadioButton
        {
            Content = text,
            GroupName = group,
            IsChecked = isChecked,
        };

        // The "segment" look comes from a control theme resource, applied when it is defined.
        if (Application.Current?.TryFindResource("MggSegmentedItemTheme", out var theme) == true
            && theme is ControlTheme segmentTheme)
        {
            radio.Theme = segmentTheme;
        }

        return radio;
    }

    /// <summary>Cycling icon button for the Light / Dark / System theme, with a tooltip showing the target.</summary>
    public static Button CreateThemeButton(ILocalizationService localization)
    {
        var button = new Button
        {
            Classes = { "icon" },
            Content = new PathIcon { Theme = IconTheme("MggIconLarge"), Data = IconGeometry("MggIconTheme")! },
        };

        void UpdateTip()
        {
            var current = Application.Current?.RequestedThemeVariant;
            // The tooltip names the variant the next click switches to, following the same cycle
            // as the Click handler: Light to Dark, Dark to System, anything else to Light.
            var target = current == ThemeVariant.Light ? "DiffToolThemeDark"
                : current == ThemeVariant.Dark ? "DiffToolThemeSystem"
                : "DiffToolThemeLight";
            ToolTip.SetTip(button, localization.Get(target));
        }

        button.Click += (_, _) =>
        {
            var current = Application.Current?.RequestedThemeVariant;
            ThemeVariant? next;
            if (current == ThemeVariant.Light)
            {
                next = ThemeVariant.Dark;
            }
            else if (current == ThemeVariant.Dark)
            {
                // A null RequestedThemeVariant makes the application follow the operating system
                // theme, which is the "System" step of the cycle.
                next = null;
            }
            else
            {
                next = ThemeVariant.Light;
            }

            // This assumes a running Application; the click handler can only fire inside one.
            Application.Current!.RequestedThemeVariant = next;
            // The tip is refreshed after the switch so it names the following target.
            UpdateTip();
        };

        UpdateTip();
        return button;
    }

    /// <summary>A thin vertical strip that visually groups a run of toolbar radio buttons.</summary>
    public static Border CreateSeparator()
    {
        return new Border
        {
            Width = 1,
            Height = 16,
            Margin = new(6, 0),
            Background = ThemeBrush("MggBorderBrush", Brushes.Gray),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>Wraps arbitrary status content in a rounded-pill chip so it reads as a contextual descriptor.</summary>
    public static Border CreateChip(Control content)
    {
        return new Border
        {
            Background = ThemeBrush("MggHoverOverlayBrush", Brushes.Transparent),
            Padding = new(8, 3),
            CornerRadius = new(5),
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
    }

    /// <summary>Resolves the theme for large icon glyphs, or <see langword="null"/> when absent.</summary>
    public static ControlTheme? IconThemeLarge() => IconTheme("MggIconLarge");

    /// <summary>
    /// The amount is added to the existing right margin rather than replacing it, and the other
    /// three sides are kept; it returns the control so it can be chained inside initializers.
    /// </summary>
    public static T WithRightMargin<T>(this T control, double amount) where T : Control
    {
        control.Margin = new Thickness(control.Margin.Left, control.Margin.Top, control.Margin.Right + amount, control.Margin.Bottom);
        return control;
    }

    private static ControlTheme? IconTheme(string key)
    {
        return Application.Current?.TryFindResource(key, out var v) == true
               && v is ControlTheme theme
            ? theme
            : null;
    }

    /// <summary>Resolves a shared geometry resource by key, or <see langword="null"/> when absent.</summary>
    public static StreamGeometry? IconGeometry(string key)
    {
        return Application.Current?.TryFindResource(key, out var v) == true
               && v is StreamGeometry geometry
            ? geometry
            : null;
    }

    public static string FormatTitle(string? path)
    {
        // Null, empty or whitespace input yields the bare application name.
        if (string.IsNullOrWhiteSpace(path))
        {
            return "MultiGitGuiDiff";
        }

        try
        {
            var fullPath = System.IO.Path.GetFullPath(path);
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return "MultiGitGuiDiff";
            }

            // Trailing separators are trimmed because GetFileName of "C:\repo\" returns an empty
            // string; after trimming, "C:\repo" gives "repo".
            var trimmed = fullPath.TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar);
            var folderName = System.IO.Path.GetFileName(trimmed);
            if (string.IsNullOrEmpty(folderName))
            {
                // A root such as "/" trims to empty, and a drive root such as "C:\" trims to "C:"
                // with no file-name part; the whole trimmed path is used as the name in those
                // cases.
                folderName = trimmed;
            }

            if (string.IsNullOrEmpty(folderName))
            {
                return "MultiGitGuiDiff";
            }

            // For example, "/src/repo/" becomes "repo - /src/repo/"; the full path keeps any
            // trailing separator it had.
            return $"{folderName} - {fullPath}";
        }
        catch (Exception ex)
            when (ex is ArgumentException
                or NotSupportedException
                or System.IO.PathTooLongException
                or System.IO.IOException
                or UnauthorizedAccessException)
        {
            return "MultiGitGuiDiff";
        }
    }
}
