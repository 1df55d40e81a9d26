using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace MultiGitGui.App.Views;

/// <summary>
/// Shared persistence plumbing for splitter-driven Grid panes.  Released / host-resized helpers
/// carry the per-model guard checks and feed the final measured length back through a
/// caller-supplied persist callback.
/// </summary>
/// <remarks>
/// Keeping these helpers in one place means every Grid-pane tool that persists sizes shares the
/// same rules:
///
/// 1. Guard against reentrant apply while sizing.
/// 2. Skip persistence until the grid has its full definition set.
/// 3. Capture the final on-screen absolute length, never star units.
/// </remarks>
public static class SplitterPersistence
{
    /// <summary>
    /// Measured length in device-independent units for column or row definitions.
    /// Pixel definitions report <see cref="ColumnDefinition.Width"/> directly; other columns
    /// use the actual rendered size from the last layout pass.
    /// </summary>
    public static double PixelLength(DefinitionBase definition) => definition switch
    {
        ColumnDefinition column =>
            column.Width.GridUnitType == GridUnitType.Pixel ? column.Width.Value : column.ActualWidth,
        RowDefinition row =>
            row.Height.GridUnitType == GridUnitType.Pixel ? row.Height.Value : row.ActualHeight,
        _ => 0d
    };

    /// <summary>
    /// After a splitter drag, persists measured pixels from the divider's <see cref="GridSplitter"/>
    /// parent <see cref="Grid"/> and refreshes bindings via <paramref name="apply" />.
    /// </summary>
    /// <param name="splitter">Divider that raised <see cref="Thumb.DragCompleted"/> or lost focus.</param>
    /// <param name="model">Pane model; null when there is nothing to persist.</param>
    /// <param name="horizontal">True for left/middle/right columns; false for stacked rows.</param>
    /// <param name="paneIndex">Index of the pane definition whose length is persisted.</param>
    /// <param name="minDefinitions">Grid must report at least this many definitions before reading.</param>
    /// <param name="canResize">Guard checked before anything is read.</param>
    /// <param name="persist">Pane-specific persist entry point.</param>
    /// <param name="apply">Refresh for the owning tab.</param>
    public static void OnSplitterReleased<TModel>(
        GridSplitter splitter,
        TModel? model,
        bool horizontal,
        int paneIndex,
        int minDefinitions,
        Func<TModel, bool> canResize,
        Action<TModel, double> persist,
        Action<TModel> apply)
        where TModel : class
    {
        // A null model, or one whose guard refuses, leaves the grid unread.
        if (model is null || !canResize(model))
            return;

        // The splitter must be the Grid's direct visual parent child; a splitter nested inside
        // another control is skipped. Reading before the Grid has all its definitions could index
        // a pane that does not exist yet.
        if (splitter.GetVisualParent() is not Grid g
            || DefinitionCount(g, horizontal) < minDefinitions)
        {
            return;
        }

        // Star and auto panes persist their rendered size, never star units: a 1* column drawn 240
        // wide stores 240.
        persist(model, PixelLength(DefinitionAt(g, horizontal, paneIndex)));
        // Persist runs before apply, so the refresh sees the model already holding the new length.
        apply(model);
    }

    /// <summary>
    /// Host <see cref="Control.SizeChanged"/> handler for grids whose available dimension changes.
    /// Updates the available-space record via <paramref name="updateAvailable" />, then when the
    /// targeted pane is absolute, snaps the cached length to its pixels via
    /// <paramref name="syncFromActual" />.
    /// </summary>
    public static void OnHostSizeChanged<TModel>(
        TModel? model,
        double newAvailableSize,
        Grid grid,
        bool horizontal,
        int paneIndex,
        Action<TModel, double> updateAvailable,
        Action<TModel, double> syncFromActual)
        where TModel : class
    {
        if (model is null)
            return;

        // The available size is recorded even when the pane is missing or not absolute; only the
        // sync below depends on the definition.
        updateAvailable(model, newAvailableSize);
        // For example, paneIndex 2 needs at least 3 definitions before one can be read.
        if (DefinitionCount(grid, horizontal) <= paneIndex)
            return;

        var definition = DefinitionAt(grid, horizontal, paneIndex);
        // For an absolute pane, PixelLength returns the declared Width or Height value, not the
        // rendered size.
        if (!IsAbsolute(definition))
            return;

        syncFromActual(model, PixelLength(definition));
    }

    /// <summary>
    /// Reentrancy guard used by persistence refresh paths.  Returns <c>false</c> if a
    /// nested apply is already in flight or if the grid hasn't built its full definition set
    /// yet.  The flag is always cleared on exit, even if <paramref name="body"/> throws.
    /// </summary>
    public static bool TryApply(Grid grid, bool horizontal, int minDefinitions, ref bool applying, Action body)
    {
        if (applying || DefinitionCount(grid, horizontal) < minDefinitions)
            return false;

        // Set before the body runs, so any apply it triggers sees the flag and returns false
        // instead of nesting.
        applying = true;
        try
        {
            body();
            return true;
        }
        finally
        {
            // Cleared even when the body throws; a stuck flag would refuse every later apply.
            applying = false;
        }
    }

    /// <summary>
    /// Runs <paramref name="apply" /> on the UI thread at <see cref="DispatcherPriority.Loaded"/>
    /// after pending layout has run.
    /// </summary>
    public static void DeferApply(Action apply) =>
        Dispatcher.UIThread.Post(apply, DispatcherPriority.Loaded);

    /// <summary>
    /// The index is not range-checked here, so callers compare the definition count first.
    /// </summary>
    private static DefinitionBase DefinitionAt(Grid grid, bool horizontal, int index) => horizontal
        ? grid.ColumnDefinitions[index]
        : grid.RowDefinitions[index];

    private static bool IsAbsolute(DefinitionBase definition) => definition switch
    {
        ColumnDefinition column => column.Width.IsAbsolute,
        RowDefinition row => row.Height.IsAbsolute,
        _ => false
    };

    private static double ActualSize(DefinitionBase definition) => definition switch
    {
        ColumnDefinition column => column.ActualWidth,
        RowDefinition row => row.ActualHeight,
        _ => 0
    };

    private static int DefinitionCount(Grid grid, bool horizontal) => horizontal
        ? grid.ColumnDefinitions.Count
        : grid.RowDefinitions.Count;
}
