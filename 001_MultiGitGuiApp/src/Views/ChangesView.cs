/*
 * Keeps the Changes view's four-column file-list grid in step with its ChangesViewModel. When the
 * DataContext changes, the handlers are taken off the previous model, hooked onto the new one, and
 * the column widths are applied at once. Later layout-change events reapply the widths through
 * SplitterPersistence.DeferApply. Splitter releases and grid resizes report widths back to the
 * model through SplitterPersistence helpers. Reveal requests go on to the diff pane.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Views
{
    public partial class ChangesView : UserControl
    {
        /// <summary>
        /// Passed by reference to SplitterPersistence.TryApply on every apply of the column widths.
        /// </summary>
        private bool _applyingFileListColumns;
        /// <summary>
        /// Holds the model whose events are hooked, so they can be unhooked when the DataContext
        /// changes.
        /// </summary>
        private global::MultiGitGui.App.ViewModels.ChangesViewModel? _subscribedModel;

        public ChangesView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            FileListSplitter.PointerReleased += OnFileListSplitterPointerReleased;
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Unhooking first means a replaced model stops calling into this view, and a model set
            // again gets no second pair of handlers.
            if (_subscribedModel != null)
            {
                _subscribedModel.FileListLayoutChanged -= OnFileListLayoutChanged;
                _subscribedModel.WorktreeDiffRevealRequested -= OnWorktreeDiffRevealRequested;
                _subscribedModel = null;
            }

            if (DataContext is ChangesViewModel model)
            {
                _subscribedModel = model;
                model.FileListLayoutChanged += OnFileListLayoutChanged;
                model.WorktreeDiffRevealRequested += OnWorktreeDiffRevealRequested;
                ApplyFileListColumns(model);
            }
        }

        private void OnWorktreeDiffRevealRequested(object? sender, EventArgs e)
        {
            DiffPane?.RevealFirstDifferenceWhenReady();
        }

        private void OnFileListLayoutChanged(object? sender, EventArgs e)
        {
            if (DataContext is ChangesViewModel model)
            {
                SplitterPersistence.DeferApply(() => ApplyFileListColumns(model));
            }
        }

        private void OnFileListSplitterPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            SplitterPersistence.OnSplitterReleased<ChangesViewModel>(
                FileListSplitter,
                DataContext as ChangesViewModel,
                true,
                1,
                2,
                model => model.ShowFileList,
                (model, width) => model.PersistFileListWidth(width),
                ApplyFileListColumns);
        }

        private void OnFileListLayoutGridSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            SplitterPersistence.OnHostSizeChanged<ChangesViewModel>(
                DataContext as ChangesViewModel,
                e.NewSize.Width,
                FileListLayoutGrid,
                true,
                1,
                (model, width) => model.UpdateFileListAvailableWidth(width),
                (model, actual) => model.SyncFileListWidthFromActual(actual));
        }

        private void ApplyFileListColumns(ChangesViewModel model)
        {
            SplitterPersistence.TryApply(FileListLayoutGrid, true, 4, ref _applyingFileListColumns, () =>
            {
                // The available width goes to the model first, because the widths read on the next
                // lines come from the model after that update.
                model.UpdateFileListAvailableWidth(FileListLayoutGrid.Bounds.Width);
                FileListLayoutGrid.ColumnDefinitions[0].Width = model.FileListRailColumnWidth;
                FileListLayoutGrid.ColumnDefinitions[1].Width = model.FileListColumnWidth;
                FileListLayoutGrid.ColumnDefinitions[2].Width = model.FileListSplitterColumnWidth;
                // The diff column takes a static ChangesViewModel value rather than a per-model
                // one.
                FileListLayoutGrid.ColumnDefinitions[3].Width = ChangesViewModel.DiffColumnWidth;
            });
        }
    }
}
