/*
 * Builds one of three window layouts from the parsed arguments: usage text, a three-way merge
 * editor, or a two-file compare. The diff path shows a spinner first. Once the window has opened,
 * it reads both files, asks git for a no-index diff and swaps in the editor under a top strip. The
 * merge path builds its view at once and loads its data on Opened. One cancellation source,
 * cancelled when the window closes, goes to the git diff and to merge loading. The usage and merge
 * paths write the process exit code to DiffToolApp.ProgramExitCode.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MultiGitGui.Core.DiffTool;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Git.Parsers;
using MultiGitGui.Core.Merge;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Storage;
using MultiGitGui.Core.SyntaxHighlighting;
using MultiGitGui.Core.Text;
using MultiGitGui.DiffTool.Editor;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.ViewModels;
using MultiGitGui.Ui.Views;

namespace MultiGitGui.DiffTool;

/// <summary>
/// The window for a two-file compare (DiffEditorView) or a three-way merge (MergeEditorView); it
/// also shows the usage text for help and for arguments the parser rejected.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>Exit code for arguments the parser rejected.</summary>
    public const int InvalidArgumentsExitCode = 2;

    /// <summary>
    /// Raw string literal: the indentation up to the closing quotes is stripped, so the lines start
    /// at column zero. ShowUsage shows it alone, or below an error message.
    /// </summary>
    internal const string UsageText =
        """
        Usage:
          MultiGitGuiDiff <left> <right> [--left-label <text>] [--right-label <text>] [--title-path <path>] [--readonly]
          MultiGitGuiDiff <file>
          MultiGitGuiDiff --merge <base> <ours> <theirs> <result> [--stage-on-resolve]
          MultiGitGuiDiff --repo <folder>
          MultiGitGuiDiff --apply-patch <file.patch> --repo <folder>

        Options for every mode:
          --git <path>          the git executable to use
          --theme light|dark    the colour theme
          --data-dir <folder>   where window sizes are remembered
          -h, --help            this text
        """;

    /// <summary>
    /// Cancelled from the Closed handler. Its token reaches RunNoIndexDiffAsync and
    /// merge.InitializeAsync, so closing the window stops a diff or load that is still running.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Set only by LoadDiffAsync when both files are text; it stays null for unsupported, image,
    /// binary and merge windows. DiffEditorUnsavedClose reads it through a lambda, so it sees the
    /// value assigned after the window opened.
    /// </summary>
    private DiffEditorViewModel? _editor;

    public MainWindow(DiffToolArguments arguments, ILocalizationService localization, IDiffToolWindowStore? windowStore)
    {
        Icon = ToolWindowChrome.CreateWindowIcon();
        Closed += (_, _) => _lifetime.Cancel();

        // Validity and the help and shell switches are tested before Mode, so a malformed --merge
        // line also ends on the usage page rather than in the merge editor.
        if (!arguments.IsValid || arguments.ShowHelp || arguments.InstallShell || arguments.UninstallShell)
        {
            ShowUsage(arguments);
        }
        else if (arguments.Mode == DiffToolMode.Merge)
        {
            OpenMerge(arguments, localization, windowStore);
        }
        else
        {
            OpenDiff(arguments, localization, windowStore);
        }
    }

    /// <summary>
    /// Shell integration is parsed but nothing in this version installs it, so those switches end
    /// with a message and exit code 1.
    /// </summary>
    private void ShowUsage(DiffToolArguments arguments)
    {
        Title = ToolWindowChrome.FormatTitle(null);
        WindowPlacementBehavior.Attach(this, null, "help", 900, 440, 480, 300);
        string? message = arguments.Error;
        // Exit codes, traced: invalid arguments give 2 with the parser's error. A valid --help
        // gives 0. A valid line that got here only through a shell switch is overwritten below to
        // 1, with its own message.
        DiffToolApp.ProgramExitCode = arguments.IsValid ? 0 : InvalidArgumentsExitCode;
        if (arguments.IsValid && !arguments.ShowHelp)
        {
            message = "Shell integration is not available in this version.";
            DiffToolApp.ProgramExitCode = 1;
        }

        var text = new SelectableTextBlock
        {
            Text = message is null ? UsageText : message + Environment.NewLine + Environment.NewLine + UsageText,
            Classes = { "mono" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(16),
        };
        Content = new ScrollViewer { Content = text };
    }

    private void OpenDiff(DiffToolArguments arguments, ILocalizationService localization, IDiffToolWindowStore? windowStore)
    {
        // The title prefers --title-path, then the right file. The caption below falls back from
        // each label to its path, e.g. with no labels "a.txt ↔ b.txt".
        Title = ToolWindowChrome.FormatTitle(arguments.TitlePath ?? arguments.RightPath);
        WindowPlacementBehavior.Attach(this, windowStore, "diff", 1280, 800, 720, 420);
        var caption = (arguments.LeftLabel ?? arguments.LeftPath) + " ↔ " + (arguments.RightLabel ?? arguments.RightPath);
        // Attached while _editor is still null; the lambda reads the field at close time, so it
        // finds whatever LoadDiffAsync created.
        DiffEditorUnsavedClose.Attach(this, () => _editor, localization);
        // Spinner until the Opened handler replaces Content with the loaded body.
        Content = OpenShellContent.Create();
        Opened += async (_, _) =>
        {
            try
            {
                // A close during loading cancels _lifetime, so the git run throws
                // OperationCanceledException. The catch below swallows it and leaves Content as it
                // was.
                var body = await LoadDiffAsync(arguments, localization);
                // _editor is read after the await, so the collapse button appears only when a text
                // editor was built.
                Content = Chrome(body, localization, caption, _editor);
            }
            catch (OperationCanceledException)
            {
                // Closed while the diff was still being computed.
            }
        };
    }

    /// <summary>
    /// Text files are aligned by git's own diff of the two paths; images and binary files go to
    /// the read-only diff view, which compares their bytes.
    /// </summary>
    private async Task<Control> LoadDiffAsync(DiffToolArguments arguments, ILocalizationService localization)
    {
        var leftPath = arguments.LeftPath!;
        var rightPath = arguments.RightPath!;
        // If either side is Unsupported, the window shows a centred notice and no editor.
        var kinds = new[] { DiffOpenProbe.Probe(leftPath), DiffOpenProbe.Probe(rightPath) };
        if (kinds.Contains(DiffOpenKind.Unsupported))
            return Notice(localization.Get("DiffUnsupportedFileType"));

        // One image or binary side is enough to send both files to the byte-comparing view. It
        // gets a one-file document named after the right file, marked binary, with an empty patch.
        // The repository path is the right file's folder, or "." when it has none.
        if (kinds.Any(kind => kind is DiffOpenKind.Image or DiffOpenKind.Binary))
        {
            var diff = new DiffViewModel(localization, new DiffToolHost(), new FileDiffMediaSource(leftPath, rightPath));
            diff.Show(
                new DiffDocument
                {
                    Files = [new DiffFile { Path = Path.GetFileName(rightPath), Kind = ChangeKind.Modified, IsBinary = true }],
                    RawPatch = string.Empty,
                },
                new DiffLoadContext { RepositoryPath = Path.GetDirectoryName(Path.GetFullPath(rightPath)) ?? ".", Scope = DiffScope.HeadToWorkingTree });
            return new DiffView { DataContext = diff };
        }

        // Both files are read before git runs; a read error from either side, left first, becomes
        // the editor's Notice.
        var left = TextFileReader.Read(leftPath);
        var right = TextFileReader.Read(rightPath);
        // A missing side is empty text; lines then pair by position, which is already right.
        DiffDocument? document = null;
        // git runs only when both files exist. If either is missing, or git fails to launch or
        // exits with anything but 0 or 1, document stays null.
        if (File.Exists(leftPath) && File.Exists(rightPath))
        {
            var result = await new GitCli(new SimpleGitRunner()).RunNoIndexDiffAsync(leftPath, rightPath, _lifetime.Token);
            // git diff --no-index exits 1 when the files differ.
            if (result.LaunchError is null && result.ExitCode is 0 or 1)
                document = UnifiedDiffParser.Parse(result.StandardOutput);
        }

        // Encoding, line endings and syntax language come from the right file. The path callback
        // maps each side to its file, and --readonly locks both sides together.
        _editor = new DiffEditorViewModel(
            new DiffEditSession(left.Text, right.Text, document, pairChangedLines: true),
            localization,
            SyntaxLanguageDetector.Detect(rightPath),
            side => side == DiffEditSide.Left ? leftPath : rightPath,
            initialEncoding: right.Encoding,
            initialEol: right.Eol)
        {
            LeftTitle = arguments.LeftLabel ?? leftPath,
            RightTitle = arguments.RightLabel ?? rightPath,
            LeftReadOnly = arguments.ReadOnly,
            RightReadOnly = arguments.ReadOnly,
            Notice = left.Error ?? right.Error,
        };
        return new DiffEditorView { DataContext = _editor };
    }

    /// <summary>
    /// The exit code stays 1 (unresolved, as git mergetool reads it) until the result is saved
    /// without conflict markers or staged by "save and resolve", which also closes the window.
    /// </summary>
    private void OpenMerge(DiffToolArguments arguments, ILocalizationService localization, IDiffToolWindowStore? windowStore)
    {
        // Relies on the parser having filled all four merge paths in merge mode.
        var resultPath = arguments.ResultPath!;
        Title = ToolWindowChrome.FormatTitle(arguments.TitlePath ?? resultPath);
        WindowPlacementBehavior.Attach(this, windowStore, "merge", 1400, 900, 800, 520);
        // Set to 1 before the window shows, so any close without a clean save or staging reports
        // the merge as unresolved.
        DiffToolApp.ProgramExitCode = 1;

        var cli = new GitCli(new SimpleGitRunner());
        // Staging is offered only with --stage-on-resolve and is not tied to _lifetime. On success
        // it sets exit code 0 and closes the window; either way it returns the outcome to the view
        // model.
        Func<Task<bool>>? stage = arguments.StageOnResolve
            ? async () =>
            {
                var result = await cli.StageFileAsync(resultPath, CancellationToken.None);
                if (result.Succeeded)
                {
                    DiffToolApp.ProgramExitCode = 0;
                    Close();
                }

                return result.Succeeded;
            }
            : null;
        var merge = new MergeEditorViewModel(
            new FileConflictDataSource(arguments.BasePath!, arguments.OursPath!, arguments.TheirsPath!, resultPath),
            new MergePlanBuilder(cli),
            localization,
            stage);
        // Re-evaluated on every save: a save that still has conflict markers sets 1 again, a clean
        // one sets 0.
        merge.Saved += (_, _) => DiffToolApp.ProgramExitCode = merge.HasUnresolvedMarkers ? 1 : 0;
        MergeEditorUnsavedClose.Attach(this, () => merge, localization);
        // No editor is passed, so the merge strip has only the caption and theme button, no
        // collapse button.
        Content = Chrome(new MergeEditorView { DataContext = merge }, localization, arguments.TitlePath ?? resultPath, null);
        // Loading waits for Opened and stops through _lifetime if the window closes.
        Opened += async (_, _) => await merge.InitializeAsync(_lifetime.Token);
    }

    /// <summary>
    /// A Grid rather than a DockPanel, so the unsaved-edits overlay can span the whole window.
    /// </summary>
    private static Grid Chrome(Control body, ILocalizationService localization, string caption, DiffEditorViewModel? editor)
    {
        // Strip order: collapse button (text editor only), caption chip, theme button.
        var items = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (editor is not null)
        {
            var collapse = ToolWindowChrome.CreateCollapseButton(localization);
            // Toggles on visibility: a visible strip at any density goes Hidden, and a hidden one
            // comes back Expanded.
            collapse.Click += (_, _) => editor.CommandStripDensity = editor.IsCommandStripVisible
                ? CommandStripDensity.Hidden
                : CommandStripDensity.Expanded;
            items.Children.Add(collapse);
        }

        items.Children.Add(ToolWindowChrome.CreateChip(new TextBlock
        {
            Text = caption,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        }));
        items.Children.Add(ToolWindowChrome.CreateThemeButton(localization));
        var strip = ToolWindowChrome.CreateStrip();
        strip.Child = items;

        // Row 0 sizes to the strip, which stays in the default row; the body fills row 1.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(body, 1);
        grid.Children.Add(strip);
        grid.Children.Add(body);
        return grid;
    }

    /// <summary>
    /// Centred, wrapped, muted text, shown in place of an editor for unsupported files.
    /// </summary>
    private static TextBlock Notice(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Avalonia.Thickness(16),
        Classes = { "muted" },
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };
}
