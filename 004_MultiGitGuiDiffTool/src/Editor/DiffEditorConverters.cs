/*
 * Maps diff row kinds to background brushes for the left and right cells, and supplies small bool
 * and double converters for bindings. Each brush is looked up by resource key in the current
 * application for its active theme variant at the moment a conversion runs, so the colour follows
 * whatever theme is in effect then.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using MultiGitGui.Core.Editor;

namespace MultiGitGui.DiffTool.Editor;

public static class DiffEditorConverters
{
    /// <summary>
    /// Returns null when there is no current application, when the key is not found, or when the
    /// resource found is not a brush.
    /// </summary>
    private static IBrush? ResolveBrush(string key)
    {
        return Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var o) == true
            ? o as IBrush
            : null;
    }

    /// <summary>
    /// The left side highlights only Removed and Conflict rows; Added and every other kind fall
    /// back to the plain pane brush, mirroring RightCellBackground.
    /// </summary>
    public static readonly IValueConverter LeftCellBackground =
        new FuncValueConverter<DiffEditRowKind, IBrush?>(kind =>
            kind switch
            {
                DiffEditRowKind.Removed => ResolveBrush("MggRemovedFillBrush"),
                DiffEditRowKind.Conflict => ResolveBrush("MggConflictFillBrush"),
                _ => ResolveBrush("MggDiffPaneBrush")
            });

    public static readonly IValueConverter RightCellBackground =
        new FuncValueConverter<DiffEditRowKind, IBrush?>(kind =>
            kind switch
            {
                DiffEditRowKind.Added => ResolveBrush("MggAddedFillBrush"),
                DiffEditRowKind.Conflict => ResolveBrush("MggConflictFillBrush"),
                _ => ResolveBrush("MggDiffPaneBrush")
            });

    public static readonly IValueConverter Not =
        new FuncValueConverter<bool, bool>(value => !value);

    public static readonly IValueConverter Wrap =
        new FuncValueConverter<bool, TextWrapping>(wrap => wrap ? TextWrapping.Wrap : TextWrapping.NoWrap);

    /// <summary>
    /// Negates the offset so the content shifts left: an offset of 30 yields a left margin of -30
    /// and zero on the other edges.
    /// </summary>
    public static readonly IValueConverter NegLeftMargin =
        new FuncValueConverter<double, Thickness>(offset => new Thickness(-offset, 0, 0, 0));
}
