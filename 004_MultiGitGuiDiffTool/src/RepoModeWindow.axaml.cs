/*
 * Wires up the repository diff window when it is constructed. It creates the git command-line
 * wrapper, stores the named controls from the markup in fields, and builds separate view models
 * for the review view and the two-side editor. It also supplies a row template for the file list
 * and attaches the input handlers. The window is its own DataContext, while the review view and
 * the editor view each get their own. Loading starts only at the very end, after every handler is
 * attached, so the selection set by the first load already reaches OnSelectionChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.SyntaxHighlighting;
using MultiGitGui.Ui.Controls;
using MultiGitGui.DiffTool.Editor;
using MultiGitGui.DiffTool.PatchApply;
using MultiGitGui.Ui.Input;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.Themes;
using MultiGitGui.Ui.ViewModels;
using MultiGitGui.Ui.Views;

namespace MultiGitGui.DiffTool;

public partial class RepoModeWindow
{
    public RepoModeWindow(
        string repositoryPath,
        ILocalizationService localization,
        MultiGitGui.Core.Storage.IDiffToolWindowStore? windowStore = null)
    {
        _localization = localization;
        _repositoryPath = repositoryPath;
        // The one GitCli built here is shared by status and diff loads, HEAD blob reads, staging,
        // and the media source created below.
        _cli = new GitCli(new SimpleGitRunner());
        InitializeComponent();
        WindowPlacementBehavior.Attach(this, windowStore, "repo", 1120, 700, 720, 420);

        Icon = ToolWindowChrome.CreateWindowIcon();

        // FindControl returns null for a name the markup lacks, and the null-forgiving operator
        // does not check it, so a renamed control fails at its first use rather than here.
        _branchText = this.FindControl<TextBlock>("BranchText")!;
        _summaryText = this.FindControl<TextBlock>("SummaryText")!;
        var fileList = this.FindControl<ListBox>("FileList")!;
        _fileList = fileList;
        var diffView = this.FindControl<DiffView>("DiffView")!;
        _diffView = diffView;
        var refreshButton = this.FindControl<Button>("RefreshButton")!;
        _refreshButton = refreshButton;
        _spinner = this.FindControl<LoadingSpinner>("RefreshSpinner")!;
        Title = ToolWindowChrome.FormatTitle(repositoryPath);

        // The left side is the HEAD blob, which has no file to save to; the right side is the
        // working-tree file of the selection.
        var editorViewModel = new DiffEditorViewModel(
            new DiffEditSession(string.Empty, string.Empty),
            _localization,
            SyntaxLanguage.PlainText,
            side => side == DiffEditSide.Right ? _editorTargetPath : null,
            reload: () => _ = ReloadCurrentReviewAsync(),
            markResolved: MarkCurrentResolvedAsync)
        {
            LeftReadOnly = true,
        };
        _editorViewModel = editorViewModel;
        // While this stays null, the editor's save-path callback returns null for both sides and
        // MarkCurrentResolvedAsync returns false; LoadEditorAsync sets it when a file opens in
        // edit mode.
        _editorTargetPath = null;
        DataContext = this;

        var editorView = this.FindControl<DiffEditorView>("EditorPane")!;
        _editorView = editorView;
        // The media source is given the same git wrapper and repository path as the rest of the
        // window.
        _diffViewModel = new DiffViewModel(_localization, new DiffToolHost(), new RepoDiffMediaSource(_cli, repositoryPath));
        diffView.DataContext = _diffViewModel;
        _diffViewModel.SideBySide = false;
        editorView.DataContext = editorViewModel;
        // The editor's view-bar visibility drives whether the file list is shown.
        editorViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DiffEditorViewModel.IsViewBarVisible))
            {
                _fileList.IsVisible = _editorViewModel.IsViewBarVisible;
            }
        };

        // Group headers get a bold caption, and file rows get a status glyph, a file-type icon and
        // a trimmed name, each with its own tooltip.
        _fileList.ItemTemplate = new FuncDataTemplate<RepoFileItem>((item, _) =>
        {
            // A recycled row container is cleared with a null item on refresh; it shows nothing.
            if (item is null)
            {
                return null;
            }

            if (item.IsGroupHeader)
            {
                var header = new Border
                {
                    Padding = new Thickness(8, 3, 4, 3),
                    Child = new TextBlock
                    {
                        Text = item.GroupTitle,
                        FontWeight = FontWeight.SemiBold,
                        FontSize = 11,
                        Classes = { "repoGroupHeaderText" },
                    },
                };
                header.Classes.Add("repoGroupHeader");
                return header;
            }

            var status = new TextBlock
            {
                Text = item.StatusGlyph,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(status, item.StatusTooltip);
            // Only the first matching flag styles the glyph: conflict wins over deleted, deleted
            // over added, added over renamed. A row with none of these flags keeps the plain
            // style.
            if (item.IsConflict)
            {
                status.Classes.Add("statusConflict");
            }
            else if (item.IsDeleted)
            {
                status.Classes.Add("statusDeleted");
            }
            else if (item.IsAdded)
            {
                status.Classes.Add("statusAdded");
            }
            else if (item.IsRenamed)
            {
                status.Classes.Add("statusRenamed");
            }

            var icon = new FileTreeIcon { Kind = item.IconKind, IsHitTestVisible = false };
            icon.Classes.Add("fileIcon");

            var name = new TextBlock
            {
                Text = item.Display,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(name, item.Tooltip);

            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(6, 2),
                Children = { status, icon, name },
            };
        });

        // One menu serves the whole list, and its actions read SelectedItem, which is why the
        // press handler below selects the row first.
        _fileList.ContextMenu = BuildRowContextMenu();
        // Right-click selects the row under the pointer before the context menu opens.
        _fileList.AddHandler(
            InputElement.PointerPressedEvent,
            (_, e) =>
            {
                // This handler is registered for the tunnelling phase so it runs before the row
                // handles the press. The row is found by walking up from the element that was hit
                // to its ListBoxItem, whose DataContext is the RepoFileItem.
                if (e.GetCurrentPoint(_fileList).Properties.IsRightButtonPressed
                    && e.Source is Control source
                    && source.GetVisualAncestors().OfType<ListBoxItem>().FirstOrDefault() is { } row)
                {
                    _fileList.SelectedItem = row.DataContext;
                }
            },
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _fileList.SelectionChanged += OnSelectionChanged;
        // The button is also disabled while a load runs, and LoadAsync ignores a second call until
        // the first one finishes.
        _refreshButton.Click += async (_, _) => await LoadAsync();
        // Check again reads the selected file's diff against the working tree anew.
        this.FindControl<Button>("RevalidateButton")!.Click += async (_, _) => await ReloadCurrentReviewAsync();
        // F5 is the standard refresh key, same as the refresh button.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F5)
            {
                // The task is discarded; LoadAsync reports its own failures through the review
                // view's notice.
                _ = LoadAsync();
                e.Handled = true;
            }
        };
        this.FindControl<Button>("SettingsButton")!.Click += (_, _) =>
            PatchApplyLauncher.Open(this, _repositoryPath, localization, null);
        // Cancelling here stops the status, diff and blob git calls that take this token. Staging
        // uses CancellationToken.None and is not cut short.
        Closed += (_, _) => _lifetime.Cancel();

        // Pane mode and action buttons (borderless + overflow toggle).
        var reviewRadio = this.FindControl<RadioButton>("ReviewModeRadio")!;
        var editRadio = this.FindControl<RadioButton>("EditModeRadio")!;
        var actionsPanel = this.FindControl<WrapPanel>("ActionsPanel")!;
        var actionsToggle = this.FindControl<Button>("ActionsOverflowButton")!;
        // The same toggle is bound to T with the platform's command modifier just below.
        actionsToggle.Click += (_, _) => actionsPanel.IsVisible = !actionsPanel.IsVisible;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.T && PlatformCommandModifier.HasCommandModifier(e.KeyModifiers))
            {
                actionsPanel.IsVisible = !actionsPanel.IsVisible;
                e.Handled = true;
            }
        };
        // Click fires even on the radio that is already checked, so SetPaneMode can be called
        // again with the same mode; for edit it then reloads nothing.
        reviewRadio.Click += (_, _) => { if (reviewRadio.IsChecked == true) SetPaneMode(edit: false); };
        editRadio.Click += (_, _) => { if (editRadio.IsChecked == true) SetPaneMode(edit: true); };

        // The constructor returns without waiting; the window shows with the spinner running.
        _ = LoadAsync();
    }
}
