/*
 * Handles scrolling and navigation for the diff view. It finds the view line that belongs to a row
 * and scrolls the active pane to it, keeps the locator bar's visible range in step with that pane,
 * and sets the floating hunk header from the topmost visible view line. It also copies the current
 * selection and expands skipped context when the user double-taps. Side-by-side mode uses the left
 * pane as the scroll reference and unified mode uses the unified pane. All of these methods read
 * the shared bound view model, session and selection fields.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using MultiGitGui.Core.Editor;
using MultiGitGui.Ui.ViewModels;
using MultiGitGui.Ui.Controls;

namespace MultiGitGui.Ui.Views
{
    /// <summary>
    /// Diff viewer over a <see cref="DiffEditSession"/>, shown in unified or
    /// side-by-side <see cref="AlignedDiffView"/> panes.
    /// </summary>
    public partial class DiffView : UserControl
    {
        public static readonly StyledProperty<bool> ShowToolbarProperty =
            AvaloniaProperty.Register<DiffView, bool>(nameof(ShowToolbar), defaultValue: true);

        public static readonly StyledProperty<ICommand?> DiscardHunkCommandProperty =
            AvaloniaProperty.Register<DiffView, ICommand?>(nameof(DiscardHunkCommand));

        public static readonly StyledProperty<ICommand?> DiscardLinesCommandProperty =
            AvaloniaProperty.Register<DiffView, ICommand?>(nameof(DiscardLinesCommand));

        /// <summary>
        /// Does nothing until a view model and session are bound, and quietly ignores a row that is
        /// not in the current mode's row list.
        /// </summary>
        private void OnScrollToRowRequested(object? sender, DiffRowViewModel row)
        {
            var vm = _boundViewModel;
            if (vm == null || row == null || _session == null) return;

            int viewLine = FindViewLineForRow(row, vm);
            if (viewLine < 0) return;

            if (vm.SideBySide)
                LeftPane?.ScrollIntoView(viewLine, 0, false);
            else
                UnifiedPane?.ScrollIntoView(viewLine, 0, false);
        }

        /// <summary>
        /// Searches by reference identity, so a distinct but equal row instance is not found. In
        /// side-by-side mode a row matches when it is either half of a pair, and the pair's index
        /// is the view line. For example, a row held as SideBySideRows[3].Right gives 3. Returns -1
        /// when the row is absent.
        /// </summary>
        private static int FindViewLineForRow(DiffRowViewModel row, DiffViewModel vm)
        {
            if (!vm.SideBySide)
            {
                for (int i = 0; i < vm.Rows.Count; i++)
                    if (ReferenceEquals(vm.Rows[i], row)) return i;
                return -1;
            }
            for (int i = 0; i < vm.SideBySideRows.Count; i++)
            {
                var pair = vm.SideBySideRows[i];
                if (ReferenceEquals(pair.Left, row) || ReferenceEquals(pair.Right, row))
                    return i;
            }
            return -1;
        }

        private AlignedDiffView? ActiveLocatorPane()
        {
            if (_boundViewModel == null) return null;
            return _boundViewModel.SideBySide ? LeftPane : UnifiedPane;
        }

        /// <summary>The pane that edits/hunk ops apply to (right pane in side-by-side).</summary>
        internal AlignedDiffView? CurrentWorktreePane()
            => _boundViewModel?.SideBySide == true ? RightPane : UnifiedPane;

        private void UpdateLocatorViewport()
        {
            // Sets the session before the pane check so the locator follows the session even
            // before any pane has been laid out.
            LocatorBar.Session = _session;
            var pane = ActiveLocatorPane();
            // A pane with no height has not been measured yet, so the previously shown visible
            // range is kept.
            if (pane == null || pane.Bounds.Height <= 0) return;

            LocatorBar.FirstVisibleViewLine = pane.ViewLineAtScrollTop();
            LocatorBar.LastVisibleViewLine = pane.ViewLineAtViewportBottom();
        }

        private void OnLocatorScrollToViewLine(int viewLine)
        {
            if (_boundViewModel?.SideBySide == true)
                LeftPane?.ScrollIntoView(viewLine, 0, false);
            else
                UnifiedPane?.ScrollIntoView(viewLine, 0, false);
            // Refreshes the locator straight after the jump so its highlighted range matches the
            // new scroll position.
            UpdateLocatorViewport();
        }

        private void UpdateFloatingHunkBar(double scrollY)
        {
            if (_boundViewModel == null || FloatingHunkBar == null) return;

            // The floating header reads from the left pane in side-by-side mode and the unified
            // pane otherwise, since both side-by-side panes share the same view lines; the
            // row-height division only runs when that pane does not exist.
            var pane = _boundViewModel.SideBySide ? LeftPane : UnifiedPane;
            int topViewLine = pane != null
                ? pane.ViewLineAtScrollTop()
                : (int)(scrollY / RowHeight);
            string? headerText = _boundViewModel.GetHunkHeaderAtViewLine(topViewLine);

            // At the very top the first row is in sight itself; the bar would cover it.
            FloatingHunkBar.IsVisible = headerText != null && scrollY > 0;
            // A null header both hides the bar and clears the stale text.
            FloatingHunkText.Text = headerText ?? string.Empty;
        }

        private void OnCopySelectionClick(object? sender, RoutedEventArgs e)
        {
            if (_selection == null) return;
            string text = _selection.GetSelectedText(Environment.NewLine);
            // An empty selection copies nothing to the host.
            if (string.IsNullOrEmpty(text)) return;

            _boundViewModel?.CopyViaHostAsync(text);
        }

        protected override void OnDoubleTapped(TappedEventArgs e)
        {
            base.OnDoubleTapped(e);
            var vm = _boundViewModel;
            var session = _session;
            if (vm == null || session == null || vm.SideBySide) return; // unified only for context expand
            if (UnifiedPane == null) return;

            var pos = e.GetPosition(UnifiedPane);
            // Hit-testing converts the tap point into a view line in the unified pane.
            int viewLine = UnifiedPane.HitTestPoint(pos).ViewLine;
            // The view line is mapped through the right side. Only a ContextSkip row runs the
            // expand command, and the row itself is passed in so the view model knows which gap to
            // open.
            var row = vm.MapViewLineToRow(viewLine, DiffEditSide.Right);
            if (row != null && row.RowKind == Ui.ViewModels.DiffRowKind.ContextSkip)
                vm.ExpandContextCommand.Execute(row);
        }
    }
}
