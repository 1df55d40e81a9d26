/*
 * Lists the changed files of a repository and shows the selected one, either as a unified review
 * diff or in the two-side editor. LoadAsync reads and parses the repository status and fills the
 * grouped list. Selecting a file runs LoadFileAsync, which checks the file type and builds a
 * DiffDocument from the file's repository diff or from an untracked file's text; in edit mode it
 * then calls LoadEditorAsync to read the HEAD version. A shared _selectionGeneration counter is
 * bumped on every selection, edit-mode entry and reload, and each stage compares it after its
 * awaits so only the newest request publishes. _currentChange and _editorTargetPath carry the
 * current file across mode switches, reloads and the mark-resolved action.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MultiGitGui.Core.DiffTool;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Git.Parsers;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.SyntaxHighlighting;
using MultiGitGui.Core.Text;
using static MultiGitGui.Core.Text.TextFileEncoding;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Input;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.Themes;
using MultiGitGui.Ui.ViewModels;
using MultiGitGui.Ui.Views;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using MultiGitGui.DiffTool.Editor;

namespace MultiGitGui.DiffTool;

/// <summary>
/// Standalone repository-level diff window. Review mode shows unified diffs; edit mode uses
/// the shared two-side diff editor for working-tree editing.
/// </summary>
public sealed partial class RepoModeWindow : Avalonia.Controls.Window
{
    private readonly ILocalizationService _localization;
    private readonly GitCli _cli;
    private readonly string _repositoryPath;
    private readonly ListBox _fileList;
    private readonly DiffViewModel _diffViewModel;
    private readonly TextBlock _branchText;
    private readonly TextBlock _summaryText;
    private readonly Button _refreshButton;
    private readonly LoadingSpinner _spinner;
    /// <summary>
    /// Cancelled when the window closes; its token goes to the git reads.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    // Review and Edit both live in the right pane; the file list stays on the left.
    // Exactly one pane is visible at a time.
    private readonly DiffEditorViewModel _editorViewModel;
    private readonly DiffEditorView _editorView;
    private readonly DiffView _diffView;
    /// <summary>
    /// Set and cleared on the UI thread around the awaits in LoadAsync, so a plain bool is enough
    /// to drop overlapping refreshes.
    /// </summary>
    private bool _loadInProgress;
    private bool _editMode;
    /// <summary>
    /// Each file load captures the value current when it starts; any later increment makes that
    /// load stale, and it stops publishing.
    /// </summary>
    private long _selectionGeneration;
    private string? _editorTargetPath;
    /// <summary>
    /// The last file row selected, kept while a header is selected and across refreshes until
    /// another file row is chosen.
    /// </summary>
    private FileChange? _currentChange;

    /// <summary>The window is its own DataContext: the markup binds the editor's commands.</summary>
    public DiffEditorViewModel EditorViewModel => _editorViewModel;

    /// <summary>
    /// Cancellation ends the load silently, and any other exception becomes a notice in the review
    /// view. The finally block always restores the spinner and the button, even after an early
    /// return inside LoadCoreAsync.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_loadInProgress)
        {
            return;
        }
        _loadInProgress = true;
        _spinner.IsVisible = true;
        _spinner.IsActive = true;
        _refreshButton.IsEnabled = false;
        try
        {
            await LoadCoreAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            _diffViewModel.ShowNotice(e.Message);
        }
        finally
        {
            _loadInProgress = false;
            _spinner.IsVisible = false;
            _spinner.IsActive = false;
            _refreshButton.IsEnabled = true;
        }
    }

    private async Task LoadCoreAsync()
    {
        // A non-null probe result is shown as the reason git can't be used, and the load stops
        // before the repository is read.
        var probe = await _cli.ProbeVersionAsync(_lifetime.Token);
        if (probe is not null)
        {
            ShowError(_localization.Get("DiffToolGitMissing") + Environment.NewLine + probe, "DiffToolGitMissingTitle");
            return;
        }

        var status = await _cli.RunRepoStatusAsync(_repositoryPath, _lifetime.Token);
        if (!status.Succeeded)
        {
            ShowError(_localization.Get("DiffToolRepoLoadError") + Environment.NewLine + status.FailureSummary, "DiffToolRepoLoadErrorTitle");
            return;
        }

        var parsed = PorcelainStatusParser.Parse(status.StandardOutput);
        // A null branch from the parser is shown as the detached-head text.
        _branchText.Text = parsed.Branch ?? _localization.Get("DiffToolRepoDetached");
        var rows = BuildRows(parsed.Changes);
        _fileList.ItemsSource = rows;
        // The count leaves out headers: for example, two staged files and one untracked file give
        // five rows but a count of 3.
        _summaryText.Text = rows.Count == 0
            ? _localization.Get("DiffToolRepoNoChanges")
            : _localization.Format("DiffToolRepoFileCount", rows.Count(r => !r.IsGroupHeader));

        if (rows.Count > 0)
        {
            // BuildRows puts a header before every group, so a non-empty list starts with a header
            // followed by a file, and index 1 picks the first file. Setting the index raises
            // SelectionChanged, which loads that file.
            _fileList.SelectedIndex = rows[0].IsGroupHeader && rows.Count > 1 ? 1 : 0;
        }
    }

    /// <summary>
    /// Groups appear in the fixed order below, empty groups get no header, and each group is sorted
    /// by DisplayPath ignoring case. A change in any area other than these four gets no row.
    /// </summary>
    private List<RepoFileItem> BuildRows(System.Collections.Immutable.ImmutableArray<FileChange> changes)
    {
        var rows = new List<RepoFileItem>();
        // Fixed order: conflicts, staged, unstaged, untracked.
        var groups = new (ChangeArea Area, string TitleKey)[]
        {
            (ChangeArea.Conflicted, "DiffToolGroupConflicts"),
            (ChangeArea.Staged, "DiffToolGroupStaged"),
            (ChangeArea.Unstaged, "DiffToolGroupUnstaged"),
            (ChangeArea.Untracked, "DiffToolGroupUntracked"),
        };
        foreach (var (area, titleKey) in groups)
        {
            var group = changes.Where(c => c.Area == area).OrderBy(c => c.DisplayPath, StringComparer.OrdinalIgnoreCase).ToList();
            if (group.Count == 0)
            {
                continue;
            }
            rows.Add(new RepoFileItem(_localization.Get(titleKey)));
            foreach (var change in group)
            {
                // A change without a status code shows the localized unknown-area text as its
                // glyph.
                rows.Add(new RepoFileItem(change, change.StatusCode ?? _localization.Get("DiffToolAreaUnknown")));
            }
        }
        return rows;
    }

    private ContextMenu BuildRowContextMenu()
    {
        // Copy the relative path / open the working-tree file.
        var copyPath = new MenuItem { Header = _localization.Get("CopyPath") };
        copyPath.Click += async (_, _) =>
        {
            // Nothing happens when no row is selected or the selected row is a header.
            if (_fileList.SelectedItem is RepoFileItem { IsGroupHeader: false, Change: { } change })
            {
                await CopyTextToClipboardAsync(change.DisplayPath);
            }
        };

        var openFile = new MenuItem { Header = _localization.Get("DiffToolRepoOpenFile") };
        openFile.Click += (_, _) =>
        {
            if (_fileList.SelectedItem is RepoFileItem { IsGroupHeader: false, Change: { } change })
            {
                // Opens the change's Path joined to the repository root; DisplayPath is used only
                // for copying.
                OpenInFileManager(change.Path);
            }
        };

        return new ContextMenu { Items = { copyPath, openFile } };
    }

    private async Task CopyTextToClipboardAsync(string text)
    {
        // Without a top-level or a clipboard, the copy does nothing and shows no message.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    private void OpenInFileManager(string relativePath)
    {
        var absolute = Path.Combine(_repositoryPath, relativePath);
        try
        {
            PlatformShellLaunch.Start(PlatformShellLaunch.ResolveOpenPath(absolute));
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _diffViewModel.ShowNotice(e.Message);
        }
    }

    /// <summary>
    /// This is async void because it is an event handler, so every exception is caught here. A
    /// header selection returns early and leaves Title and _currentChange unchanged.
    /// </summary>
    private async void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_fileList.SelectedItem is not RepoFileItem { IsGroupHeader: false, Change: { } change })
        {
            return;
        }
        var tabTitlePath = Path.Combine(_repositoryPath, change.Path);
        Title = ToolWindowChrome.FormatTitle(tabTitlePath);
        _currentChange = change;

        try
        {
            // The pre-increment gives this selection a new number, which makes any earlier load
            // for another file stale.
            await LoadFileAsync(change, ++_selectionGeneration);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _diffViewModel.ShowNotice(ex.Message);
        }
    }

    /// <summary>
    /// The checks run in this order: unsupported, image, binary, and only then text. Each branch
    /// publishes only if this load is still the newest one. Text is gathered completely before the
    /// document and the editor session are shown.
    /// </summary>
    private async Task LoadFileAsync(FileChange change, long generation)
    {
        var absolute = Path.Combine(_repositoryPath, change.Path);
        var kind = DiffOpenProbe.Probe(absolute);
        if (kind == DiffOpenKind.Unsupported)
        {
            if (generation == _selectionGeneration)
            {
                _diffViewModel.ShowNotice(_localization.Get("DiffUnsupportedFileType"));
            }
            return;
        }

        if (kind == DiffOpenKind.Image)
        {
            // The image diff is synchronous; generation check still applies.
            if (generation == _selectionGeneration)
            {
                // Untracked images are marked Added and all others Modified. The document holds a
                // single binary entry with forward-slash paths and no patch text.
                var identityDocument = BuildIdentityImageDocument(change.Path, change.Area == ChangeArea.Untracked ? ChangeKind.Added : ChangeKind.Modified);
                _diffViewModel.Show(identityDocument, new DiffLoadContext
                {
                    RepositoryPath = _repositoryPath,
                    Scope = DiffScope.HeadToWorkingTree,
                });
            }
            return;
        }

        if (kind == DiffOpenKind.Binary)
        {
            if (generation == _selectionGeneration)
            {
                _diffViewModel.ShowNotice(_localization.Get("DiffToolRepoBinary"));
                _editorViewModel.Notice = _localization.Get("DiffToolRepoBinary");
            }
            return;
        }

        // Read both sides in this same task, bail out after every await, and only
        // then publish (document + editor session).
        string workingText;
        string? workingError = null;
        EditorEncoding workingEncoding = EditorEncoding.Utf8;
        string workingEol = "\n";
        DiffDocument document;
        if (change.Area == ChangeArea.Untracked)
        {
            // An untracked file deleted since the status was read is skipped silently, and the
            // previous view stays as it was.
            if (!File.Exists(absolute))
            {
                return;
            }
            // For an untracked file a read error stops the load, because the file's text is the
            // whole diff; for a tracked file a read error is only a notice.
            var read = ReadWorkingTreeText(change.Path);
            if (read.Error is not null)
            {
                if (generation == _selectionGeneration)
                {
                    _diffViewModel.ShowNotice(read.Error);
                    _editorViewModel.Notice = read.Error;
                }
                return;
            }

            workingText = read.Text;
            workingEncoding = read.Encoding;
            workingEol = read.Eol;
            document = UntrackedDiffDocumentBuilder.Build(change.Path, workingText);
        }
        else
        {
            // After this await a newer selection may have started, so the guard below runs before
            // any result is shown.
            var raw = await _cli.RunRepoFileDiffAsync(_repositoryPath, change.Path, _lifetime.Token);
            // Generation guard: newest selection wins; a stale file's later
            // return must not report against the new selection.
            if (generation != _selectionGeneration)
            {
                return;
            }
            if (!raw.Succeeded)
            {
                _diffViewModel.ShowNotice(raw.FailureSummary);
                return;
            }

            // The diff comes from git's output; the working text read next feeds only the editor's
            // right side.
            document = UnifiedDiffParser.Parse(raw.StandardOutput);
            var read = ReadWorkingTreeText(change.Path);
            workingText = read.Text;
            if (read.Error is not null)
            {
                workingError = read.Error;
            }
            workingEncoding = read.Encoding;
            workingEol = read.Eol;
        }

        if (workingError is not null && generation == _selectionGeneration)
        {
            _diffViewModel.ShowNotice(workingError);
            _editorViewModel.Notice = workingError;
        }

        // This is the last guard before publishing, which is needed because the tracked path
        // awaited above.
        if (generation != _selectionGeneration)
        {
            return;
        }
        _diffViewModel.Show(document, new DiffLoadContext
        {
            RepositoryPath = _repositoryPath,
            Scope = DiffScope.HeadToWorkingTree,
        });
        _diffView.RevealFirstDifferenceWhenReady();

        // In review mode the editor is not loaded; SetPaneMode loads it when edit mode is entered.
        if (!_editMode)
        {
            return;
        }
        await LoadEditorAsync(change, document, workingText, generation, workingEncoding, workingEol, workingError);
    }

    private async Task LoadEditorAsync(
        FileChange change,
        DiffDocument document,
        string workingText,
        long generation,
        EditorEncoding workingEncoding,
        string workingEol,
        string? workingError)
    {
        // The save path and the title are set before the HEAD read, so they already name this file
        // even if that read fails.
        _editorTargetPath = Path.Combine(_repositoryPath, change.Path);
        _editorViewModel.RightTitle = $"{_localization.Get("DiffSideCurrent")} · {change.DisplayPath}";
        // An untracked file has no HEAD version; its left side is titled empty and stays empty
        // text.
        _editorViewModel.LeftTitle = change.Area == ChangeArea.Untracked
            ? $"{_localization.Get("DiffSideOriginal")} · {_localization.Get("DiffToolSideEmpty")}"
            : $"{_localization.Get("DiffSideOriginal")} · {_localization.Get("DiffToolSideHead")}";
        _editorViewModel.Notice = workingError;

        var leftText = string.Empty;
        if (change.Area != ChangeArea.Untracked)
        {
            var show = await _cli.RunShowBlobAsync(_repositoryPath, "HEAD", change.Path, _lifetime.Token);
            if (generation != _selectionGeneration)
            {
                return;
            }
            if (!show.Succeeded)
            {
                _editorViewModel.Notice = show.FailureSummary;
            }
            else if (show.StandardOutputBytes.AsSpan().IndexOf((byte)0) >= 0)
            {
                _editorViewModel.Notice = _localization.Get("DiffToolRepoBinary");
            }
            else
            {
                // Decoded as the working side is: in the detected encoding past its BOM, and strict
                // UTF-8, so invalid bytes leave the left side empty with a notice rather than
                // replacement characters.
                var decoded = TextFileReader.Decode(show.StandardOutputBytes);
                leftText = decoded.Text;
                if (decoded.Error is not null)
                {
                    _editorViewModel.Notice = _localization.Get("MergeEditorEncodingNotSupported") + " " + decoded.Error;
                }
            }
        }

        if (generation != _selectionGeneration)
        {
            return;
        }

        // The left side holds the HEAD text, or empty text, and the right side the working-tree
        // text. The working file's encoding and line ending are passed along with them.
        _editorViewModel.SetSession(
            new DiffEditSession(leftText, workingText, document, pairChangedLines: true),
            SyntaxLanguageDetector.Detect(change.Path),
            workingEncoding,
            workingEol);
        _editorView.RevealFirstDifferenceWhenReady();
    }

    private TextFileResult ReadWorkingTreeText(string relativePath)
    {
        return TextFileReader.Read(Path.Combine(_repositoryPath, relativePath));
    }

    /// <summary>
    /// Backslashes become forward slashes, so img\a.png becomes img/a.png.
    /// </summary>
    private static DiffDocument BuildIdentityImageDocument(string relativePath, ChangeKind kind)
    {
        return new DiffDocument
        {
            Files = System.Collections.Immutable.ImmutableArray.Create(new DiffFile
            {
                Path = relativePath.Replace('\\', '/'),
                Kind = kind,
                IsBinary = true,
            }),
            RawPatch = string.Empty,
        };
    }

    /// <summary>
    /// Moving from review to edit hides the diff view and loads the editor for the current file.
    /// Edit to edit reloads nothing. Edit to review only hides the editor and keeps its session.
    /// </summary>
    private void SetPaneMode(bool edit)
    {
        // Edit pressed again while editing reloads nothing, so unsaved edits stay.
        var entering = edit && !_editMode;
        _editMode = edit;
        _diffView.IsVisible = !edit;
        _editorView.IsVisible = edit;
        if (!entering || _currentChange is null)
        {
            return;
        }
        // Lazy session load when entering edit mode from review.
        _ = LoadFileAsync(_currentChange, ++_selectionGeneration);
    }

    /// <summary>
    /// Stages the absolute path of the file open in the editor with a token that is never
    /// cancelled. It returns false when no file is open, when git reports failure (with the summary
    /// as a notice), or when the call throws.
    /// </summary>
    private async Task<bool> MarkCurrentResolvedAsync()
    {
        var path = _editorTargetPath;
        if (path is null)
        {
            return false;
        }
        // Standalone repository diff still supports the explicit resolved action.
        try
        {
            var result = await _cli.StageFileAsync(path, CancellationToken.None);
            if (!result.Succeeded)
            {
                _editorViewModel.Notice = result.FailureSummary;
            }
            return result.Succeeded;
        }
        catch (Exception e)
        {
            _editorViewModel.Notice = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Bumps the generation like a new selection, so a reload supersedes any load still pending; it
    /// does nothing before a file has been selected.
    /// </summary>
    private async Task ReloadCurrentReviewAsync()
    {
        if (_currentChange is not null)
        {
            await LoadFileAsync(_currentChange, ++_selectionGeneration);
        }
    }

    /// <summary>
    /// Replaces the window title with the localized error title; selecting a file later sets the
    /// title back to that file's path.
    /// </summary>
    private void ShowError(string message, string titleKey)
    {
        _diffViewModel.ShowNotice(message);
        Title = _localization.Get(titleKey);
    }
}
