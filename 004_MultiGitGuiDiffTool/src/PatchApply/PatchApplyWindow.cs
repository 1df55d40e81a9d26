/*
 * Shows a window for loading a unified patch, listing the files it touches, previewing the
 * selected file in a diff view, and applying either that file or the whole patch. A patch can
 * arrive three ways: a path given to the constructor (loaded once the window is loaded), the file
 * picker, or a drag-and-drop. All three go through LoadPatchFromPathAsync, which checks the
 * extension, reads the text, hands it to the view model, and syncs the list selection and title.
 * The view model's property changes drive the status footer and the busy state. List selection
 * flows back into the view model, and its PreviewShown event asks the diff view to scroll to the
 * first difference.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.DiffTool.PatchApply;

public sealed class PatchApplyWindow : Window
{
    private readonly ILocalizationService _localization;
    private readonly PatchApplyViewModel _viewModel;
    private readonly ListBox _fileList = new();
    private readonly TextBlock _statusText = new();
    private readonly Button _applyCurrentButton = new();
    private readonly Button _applyAllButton = new();
    private readonly LoadingSpinner _spinner = new();

    public PatchApplyWindow(
        string repositoryPath,
        ILocalizationService localization,
        string? initialPatchPath = null,
        MultiGitGui.Core.Storage.IDiffToolWindowStore? windowStore = null)
    {
        _localization = localization;
        Title = initialPatchPath is not null ? ToolWindowChrome.FormatTitle(initialPatchPath) : localization.Get("DiffToolApplyPatchTitle");
        // Falls back to the application-wide window store when no store is passed, so placement is
        // saved under the "patch" key either way.
        WindowPlacementBehavior.Attach(this, windowStore ?? DiffToolApp.WindowStore, "patch", 1280, 760, 900, 520);
        Icon = ToolWindowChrome.CreateWindowIcon();
        DragDrop.SetAllowDrop(this, true);

        // One git runner is shared by the apply service and the diff media source, so both act on
        // the same repository through the same runner.
        var git = new SimpleGitRunner();
        var service = new PatchApplyService(new Core.Git.GitCommandService(git));
        var diff = new Ui.ViewModels.DiffViewModel(localization, new DiffToolHost(), new RepoDiffMediaSource(new Core.Git.GitCli(git), repositoryPath));
        _viewModel = new PatchApplyViewModel(repositoryPath, localization, service, diff);
        // Mirrors the view model's status into the footer; a null message clears the text instead
        // of leaving stale output.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PatchApplyViewModel.StatusMessage))
                _statusText.Text = _viewModel.StatusMessage ?? string.Empty;
        };

        var diffView = new MultiGitGui.Ui.Views.DiffView { DataContext = diff };
        _viewModel.PreviewShown += (_, _) => diffView.RevealFirstDifferenceWhenReady();
        _fileList.SelectionMode = SelectionMode.Single;
        _fileList.ItemsSource = _viewModel.Files;
        // Pushes the list selection into the view model; a cleared selection or a
        // non-PatchFileItem becomes null through the as-cast.
        _fileList.SelectionChanged += (_, _) => _viewModel.SelectedFile = _fileList.SelectedItem as PatchFileItem;
        // Each row shows the path trimmed with an ellipsis, the full path as a tooltip and the
        // stats text beside it, so long paths stay readable on hover.
        _fileList.ItemTemplate = new FuncDataTemplate<PatchFileItem>((item, _) =>
        {
            var pathText = new TextBlock { Text = item.DisplayPath, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(pathText, item.DisplayPath);
            var statsText = new TextBlock { Text = item.Stats, Classes = { "muted" }, FontSize = 11, Margin = new Avalonia.Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            return new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(6, 2), Children = { pathText, statsText } };
        });

        var openButton = new Button { Content = localization.Get("DiffToolApplyPatchOpen"), Classes = { "toolbar" } };
        // ConfigureAwait(true) keeps the continuation on the UI thread, which
        // LoadPatchFromPathAsync needs because it sets controls and the window title.
        openButton.Click += async (_, _) => await OpenPatchAsync().ConfigureAwait(true);
        _applyCurrentButton.Content = localization.Get("DiffToolApplyPatchApplyFile");
        _applyCurrentButton.Classes.Add("toolbar");
        _applyCurrentButton.Command = _viewModel.ApplyCurrentCommand;
        _applyAllButton.Content = localization.Get("DiffToolApplyPatchApplyAll");
        _applyAllButton.Classes.Add("primary");
        _applyAllButton.Command = _viewModel.ApplyAllCommand;

        _spinner.Width = 14;
        _spinner.Height = 14;
        _spinner.StrokeThickness = 2;
        _spinner.IsVisible = false;
        // While an apply runs, the spinner shows and spins, and the Open and both Apply buttons
        // are disabled; all are restored when IsApplying turns false.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PatchApplyViewModel.IsApplying))
            {
                _spinner.IsVisible = _viewModel.IsApplying;
                _spinner.IsActive = _viewModel.IsApplying;
                _applyCurrentButton.IsEnabled = !_viewModel.IsApplying;
                _applyAllButton.IsEnabled = !_viewModel.IsApplying;
                openButton.IsEnabled = !_viewModel.IsApplying;
            }
        };

        var magicBar = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        magicBar.Children.Add(ToolWindowChrome.WithRightMargin(openButton, 6));
        magicBar.Children.Add(ToolWindowChrome.CreateSeparator());
        magicBar.Children.Add(ToolWindowChrome.WithRightMargin(_applyCurrentButton, 6));
        magicBar.Children.Add(ToolWindowChrome.WithRightMargin(_applyAllButton, 6));
        magicBar.Children.Add(_spinner);

        // The Auto column 0 is left empty, so the toolbar in the star column takes all the
        // remaining width and can wrap.
        var magicBarGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(magicBar, 1);
        magicBarGrid.Children.Add(magicBar);
        var magicBarStrip = ToolWindowChrome.CreateStrip();
        magicBarStrip.Child = magicBarGrid;

        var filesHeader = new TextBlock { Text = localization.Get("DiffToolApplyPatchFiles"), Margin = new Avalonia.Thickness(8, 8, 8, 4), Classes = { "muted" } };
        var fileGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), MinWidth = 260 };
        Grid.SetRow(filesHeader, 0);
        Grid.SetRow(_fileList, 1);
        fileGrid.Children.Add(filesHeader);
        fileGrid.Children.Add(_fileList);

        var splitter = new GridSplitter { Width = 5, ResizeDirection = GridResizeDirection.Columns, Background = Brushes.Transparent };
        var diffGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetRow(diffView, 0);
        diffGrid.Children.Add(diffView);
        _statusText.TextWrapping = TextWrapping.Wrap;
        _statusText.Margin = new Avalonia.Thickness(8, 4);
        _statusText.Classes.Add("muted");
        var footer = new Border
        {
            BorderBrush = ToolWindowChrome.ThemeBrush("MggBorderBrush", Brushes.Gray),
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Child = _statusText
        };
        Grid.SetRow(footer, 1);
        diffGrid.Children.Add(footer);

        // Row 0 holds the toolbar strip across all three columns. Row 1 holds the file list at its
        // own width, the 5-pixel splitter column, and the diff area filling the rest.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,5,*"), RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumnSpan(magicBarStrip, 3);
        Grid.SetRow(magicBarStrip, 0);
        Grid.SetColumn(fileGrid, 0);
        Grid.SetRow(fileGrid, 1);
        Grid.SetColumn(splitter, 1);
        Grid.SetRow(splitter, 1);
        Grid.SetColumn(diffGrid, 2);
        Grid.SetRow(diffGrid, 1);
        content.Children.Add(magicBarStrip);
        content.Children.Add(fileGrid);
        content.Children.Add(splitter);
        content.Children.Add(diffGrid);
        Content = content;

        // Registered on the window itself, so drag events raised over any child control still
        // reach these handlers.
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);

        // Loading waits for Loaded because the constructor cannot await, and the load updates list
        // selection and the title.
        if (initialPatchPath is not null)
            Loaded += async (_, _) => await LoadPatchFromPathAsync(initialPatchPath).ConfigureAwait(true);
    }

    public PatchApplyViewModel ViewModel => _viewModel;

    public async Task LoadPatchFromPathAsync(string path)
    {
        // Extension is checked before any disk access; for example "notes.txt" only sets the
        // invalid-extension status.
        if (!IsPatchExtension(path))
        {
            _viewModel.StatusMessage = _localization.Get("DiffToolApplyPatchInvalidExtension");
            return;
        }
        try
        {
            // IO and access errors become a status message with the exception text on a second
            // line; any other exception propagates.
            var text = await File.ReadAllTextAsync(path).ConfigureAwait(true);
            _viewModel.LoadPatch(path, text);
            // Syncs the list to whichever file the view model picked after parsing, so the list
            // highlight matches the preview.
            _fileList.SelectedItem = _viewModel.SelectedFile;
            Title = ToolWindowChrome.FormatTitle(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _viewModel.StatusMessage = _localization.Get("DiffToolApplyPatchLoadError") + Environment.NewLine + ex.Message;
        }
    }

    private async Task OpenPatchAsync()
    {
        // Without a storage provider the command does nothing and shows no message.
        if (StorageProvider is not { } storage)
            return;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = _localization.Get("DiffToolApplyPatchOpen"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(_localization.Get("DiffToolApplyPatchFileType")) { Patterns = ["*.patch", "*.diff"] },
                new FilePickerFileType(_localization.Get("AllFiles")) { Patterns = ["*.*"] },
            ],
        }).ConfigureAwait(true);
        // A cancelled picker returns an empty list, which ends the call with nothing changed.
        if (files.Count == 0)
            return;
        // Items with no local file-system path give null and are ignored silently.
        var path = files[0].TryGetLocalPath();
        if (path is not null)
            await LoadPatchFromPathAsync(path).ConfigureAwait(true);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Offers a copy effect only when a patch file is present; otherwise the drag is left
        // unhandled and the drop is not accepted.
        if (GetDroppedPatchFile(e) is not null)
        {
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    /// <summary>
    /// async void because it is an event handler; Handled is set only after the load finishes.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        var path = GetDroppedPatchFile(e);
        if (path is null)
            return;
        await LoadPatchFromPathAsync(path).ConfigureAwait(true);
        e.Handled = true;
    }

    private static string? GetDroppedPatchFile(DragEventArgs e)
    {
        // The first dropped file with a patch extension wins; for example dropping a.txt and
        // b.diff loads b.diff. A null file list is treated as empty.
        foreach (var item in e.DataTransfer.TryGetFiles() ?? [])
        {
            var path = item.TryGetLocalPath();
            if (path is not null && IsPatchExtension(path))
                return path;
        }
        return null;
    }

    private static bool IsPatchExtension(string path)
    {
        // Comparison ignores case, so "FIX.PATCH" passes, while "x.patch.txt" gives ".txt" and is
        // rejected.
        var extension = Path.GetExtension(path);
        return extension.Equals(".patch", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".diff", StringComparison.OrdinalIgnoreCase);
    }
}
