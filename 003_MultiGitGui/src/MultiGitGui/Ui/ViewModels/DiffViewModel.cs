/*
 * Turns a parsed diff document into rows for a unified list (Rows) and paired rows for a
 * side-by-side list (SideBySideRows). It folds long context runs, collapses all files but the
 * first, and stops at a soft row limit that grows on request. Show, RestoreHistoryEntry and Clear
 * reset the shared state (expanded files, row limit, navigation index, media state, worktree
 * session) before Render rebuilds both lists and raises DataChanged. A media load for the first
 * file then reads both blob sides to detect LFS pointers, images and binaries. BuildSessionForView
 * turns the current rows into a DiffEditSession for the code editor and records the view-line
 * mapping and hunk headers that selection, navigation and the floating header use. When the load
 * context carries a worktree edit, a live editable session takes that role and can be saved back
 * to disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.SyntaxHighlighting;
using MultiGitGui.Core.Text;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;

namespace MultiGitGui.Ui.ViewModels;

public sealed partial class DiffViewModel : ObservableObject
{
    /// <summary>
    /// Render stops after this many counted rows; LoadMoreRows raises it by IncrementalLoadStep up
    /// to HardRowLimit. That is 5000, then 10000, and so on up to 50000 after nine steps. File and
    /// hunk header rows are not counted.
    /// </summary>
    public const int DefaultSoftRowLimit = 5000;
    public const int IncrementalLoadStep = 5000;
    /// <summary>
    /// A run of this many or more consecutive context lines inside a hunk becomes one ContextSkip
    /// row unless its key is in _expandedContexts. Runs of five or fewer lines are always shown in
    /// full.
    /// </summary>
    public const int ContextFoldThreshold = 6;
    public const int HardRowLimit = 50000;
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes. If either side of an image is larger, bitmap decoding
    /// is skipped and only the sizes plus the open actions are shown.
    /// </summary>
    private const long MaxImageBytes = 20L * 1024 * 1024;

    /// <summary>
    /// Compared case-insensitively, so ".PNG" and ".png" both count as images. Only the extension
    /// of the new path is checked.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"
        };

    private readonly ILocalizationService _localization;
    private readonly IDiffHost _host;
    private readonly IDiffMediaSource _media;

    /// <summary>
    /// Context of the current document. While it is null, LoadMediaAsync does nothing and
    /// RecreateWorktreeSession builds no session.
    /// </summary>
    private DiffLoadContext? _loadContext;
    /// <summary>
    /// Token source of the media load in flight. Each load creates its own source, and the finally
    /// block compares it by reference so an older load cannot clear the loading flag of a newer
    /// one.
    /// </summary>
    private CancellationTokenSource? _mediaCancellation;
    /// <summary>
    /// Raw contents of the first file's old and new sides, as read by the media load. The
    /// open-with-system commands write them out.
    /// </summary>
    private byte[]? _oldBytes;
    private byte[]? _newBytes;
    /// <summary>
    /// _openPath is what OpenWithSystem hands to the default app. _tempOpenPath is set only when
    /// that path is a temporary copy, which ClearMediaState then deletes.
    /// </summary>
    private string? _openPath;
    private string? _tempOpenPath;

    // Diff view ↔ session mapping, updated every time the view is (re)built from the session.
    private DiffEditSide? _blockSide;
    /// <summary>
    /// View lines of the last block selection, read together with _blockSide through the mapping of
    /// the session built at that time.
    /// </summary>
    private IReadOnlyList<int> _blockViewLines = Array.Empty<int>();
    private IReadOnlyList<DiffEditRow> _sessionRows = Array.Empty<DiffEditRow>();
    /// <summary>
    /// One entry per view line: the Rows index shown in the left and in the right column, or -1 for
    /// an empty column. It stays null for the worktree session, where the view line is the session
    /// row.
    /// </summary>
    private IReadOnlyList<(int leftIdx, int rightIdx)>? _viewLineMapping;
    /// <summary>
    /// View line and text of each hunk header, in the order they are found. GetHunkHeaderAtViewLine
    /// binary-searches this list.
    /// </summary>
    private List<(int codeViewLine, string header)>? _hunkHeaders;

    [ObservableProperty]
    private DiffDocument? _document;

    [ObservableProperty]
    private bool _sideBySide;

    [ObservableProperty]
    private bool _ignoreWhitespace;

    [ObservableProperty]
    private int _contextLines = 3;

    [ObservableProperty]
    private string? _notice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBusyIndicator))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBusyIndicator))]
    private bool _isMediaLoading;

    [ObservableProperty]
    private Bitmap? _oldImage;

    [ObservableProperty]
    private Bitmap? _newImage;

    [ObservableProperty]
    private string? _oldSizeText;

    [ObservableProperty]
    private string? _newSizeText;

    [ObservableProperty]
    private bool _showImageComparison;

    [ObservableProperty]
    private bool _imageFitToWindow = true;

    [ObservableProperty]
    private bool _showBinaryActions;

    [ObservableProperty]
    private string? _binarySizeSummary;

    [ObservableProperty]
    private bool _isLfsPointer;

    [ObservableProperty]
    private string? _lfsNotice;

    [ObservableProperty]
    private bool _canLoadMoreRows;

    [ObservableProperty]
    private string? _truncationNotice;

    [ObservableProperty]
    private bool _showChangesOnly;

    [ObservableProperty]
    private bool _wrapLines;

    [ObservableProperty]
    private bool _wordLevel = true;

    [ObservableProperty]
    private bool _showLineDiffBar;

    /// <summary>
    /// Paths of files whose hunks are rendered. Each load replaces the set with one holding only
    /// the first file; a single-file document is rendered regardless.
    /// </summary>
    private HashSet<string> _expandedFiles = new(StringComparer.Ordinal);
    private int _softRowLimit = DefaultSoftRowLimit;
    /// <summary>
    /// Row index last reached by hunk or file navigation, and the start point for bookmarks; -1
    /// before any navigation. In the worktree session it holds a view line instead.
    /// </summary>
    private int _navigationIndex = -1;

    [ObservableProperty]
    private bool _isSearchOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchStatusText))]
    private string _searchQuery = string.Empty;

    private DispatcherTimer? _searchDebounceTimer;
    /// <summary>
    /// True while a query change waits for the debounce tick. SearchNext and SearchPrevious consume
    /// it at once so they never step through stale matches.
    /// </summary>
    private bool _pendingSearchDirty;
    /// <summary>
    /// In unified mode this holds one entry per match, so a row with three hits appears three
    /// times. In the worktree session it holds one entry per matching session row.
    /// </summary>
    private readonly List<int> _searchMatches = new();
    private int _searchMatchIndex = -1;
    /// <summary>
    /// Keys of folded context runs the user expanded. Show does not clear the set, so a run stays
    /// expanded across reloads while its file path, hunk header and end index stay the same.
    /// </summary>
    private readonly HashSet<string> _expandedContexts = new(StringComparer.Ordinal);
    /// <summary>
    /// Documents shown so far; _historyIndex points at the current entry and is -1 while the list
    /// is empty.
    /// </summary>
    private readonly List<DiffHistoryEntry> _history = new();
    private int _historyIndex = -1;
    /// <summary>
    /// Ten bookmark slots, -1 meaning unset. Each slot stores a row index into Rows.
    /// </summary>
    private readonly int[] _bookmarks = Enumerable.Repeat(-1, 10).ToArray();

    public RangeObservableCollection<DiffRowViewModel> Rows { get; } = new();
    public RangeObservableCollection<SideBySideRowViewModel> SideBySideRows { get; } = new();

    /// <summary>
    /// A zero or negative delay makes each query change search at once, without a timer.
    /// </summary>
    internal TimeSpan SearchDebounceDelay { get; set; } = TimeSpan.FromMilliseconds(120);

    public DiffViewModel(
        ILocalizationService localization,
        IDiffHost host,
        IDiffMediaSource media)
    {
        _localization = localization;
        _host = host;
        _media = media;
        Localization = localization;
        // Forwards the host's maximize state; a null property name means every property changed,
        // so that is forwarded too.
        _host.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IDiffHost.IsContentMaximized) or null)
                OnPropertyChanged(nameof(IsContentMaximized));
        };
    }

    public ILocalizationService Localization { get; }

    public bool IsContentMaximized => _host.IsContentMaximized;

    public System.Windows.Input.ICommand ToggleContentMaximizedCommand =>
        _host.ToggleContentMaximizedCommand;

    public bool ShowFileHistoryAvailable => _host.CanShowFileHistory;

    public System.Threading.Tasks.Task CopyViaHostAsync(string text) =>
        _host.CopyTextAsync(text);

    /// <summary>
    /// True only in the unified layout over a live worktree session. Side-by-side stays a read-only
    /// rendering of the rows.
    /// </summary>
    public bool IsWorktreeViewActive => !SideBySide && UsesWorktreeSession;

    public bool ShowBusyIndicator => IsBusy || IsMediaLoading;

    public int FilesChanged { get; private set; }

    public int TotalAdditions { get; private set; }

    public int TotalDeletions { get; private set; }

    public bool ShowSummary { get; private set; }

    public string? SummaryText { get; private set; }

    public string? DiffStatusText { get; private set; }
    public bool CanGoBack => _historyIndex > 0;

    /// <summary>
    /// Needs a current entry with at least one entry after it.
    /// </summary>
    public bool CanGoForward => _historyIndex >= 0 && _historyIndex < _history.Count - 1;
    public event EventHandler<string?>? FileHistoryRequested;
    public event EventHandler? OptionsChanged;

    /// <summary>
    /// A layout switch re-renders because pairs are only built while SideBySide is true. The
    /// read-only and worktree flags depend on the layout, so they are raised again.
    /// </summary>
    partial void OnSideBySideChanged(bool value)
    {
        Render(Document);
        OnPropertyChanged(nameof(UsesWorktreeSession));
        OnPropertyChanged(nameof(RightPaneIsReadOnly));
        OnPropertyChanged(nameof(UnifiedPaneIsReadOnly));
        OnPropertyChanged(nameof(IsWorktreeViewActive));
    }

    /// <summary>
    /// The whitespace option is not applied here; whoever listens to OptionsChanged has to reload
    /// the diff with it. The same holds for the context line count below.
    /// </summary>
    partial void OnIgnoreWhitespaceChanged(bool value)
    {
        OptionsChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnContextLinesChanged(int value)
    {
        OptionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// In the worktree session the live rows get new word spans in place and only a repaint is
    /// requested. Otherwise inline spans are computed during Render, so the rows are rebuilt.
    /// </summary>
    partial void OnWordLevelChanged(bool value)
    {
        if (UsesWorktreeSession)
        {
            ApplyWorktreePresentation();
            SearchHighlightsChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        Render(Document);
    }

    partial void OnShowChangesOnlyChanged(bool value)
    {
        Render(Document);
    }

    partial void OnIsSearchOpenChanged(bool value)
    {
        CloseSearchCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Raised when a row should be scrolled into view (keyboard navigation).</summary>
    public event EventHandler<DiffRowViewModel>? ScrollToRowRequested;

    /// <summary>Raised when rows change so the view can rebuild (soft limit + on-demand expansion).</summary>
    public event EventHandler? DataChanged;

    /// <summary>Raised when the user asks to scroll to the first change (F8).</summary>
    public event EventHandler<int>? RevealFirstDifferenceRequested;

    /// <summary>Raised when search highlights change so the code view can repaint.</summary>
    public event EventHandler? SearchHighlightsChanged;

    public int SearchCurrentMatch { get; private set; }

    public int SearchMatchCount { get; private set; }

    /// <summary>
    /// With a query and no hits, the no-matches text. With hits, "current of count", using the
    /// truncated variant while more rows can be loaded, since matches only cover rendered rows.
    /// Null while the query is empty.
    /// </summary>
    public string? SearchStatusText =>
        SearchMatchCount == 0 && SearchQuery.Length > 0
            ? _localization.Get("DiffSearchNoMatches")
            : SearchMatchCount > 0
                ? (CanLoadMoreRows
                    ? _localization.Format("DiffSearchStatusTruncated", SearchCurrentMatch, SearchMatchCount)
                    : _localization.Format("DiffSearchStatus", SearchCurrentMatch, SearchMatchCount))
                : null;

    [RelayCommand]
    private void ShowFileHistory(DiffRowViewModel? row)
    {
        // Without a row, for example from the toolbar, the first file's path is used.
        var path = row?.File?.Path ?? Document?.Files.FirstOrDefault()?.Path;
        if (!string.IsNullOrEmpty(path))
            FileHistoryRequested?.Invoke(this, path);
    }

    /// <summary>Copies a row's text, or the first file's path (context menu/toolbar).</summary>
    [RelayCommand]
    private async Task CopyTextAsync(object? value)
    {
        // A full-width pair copies whichever side has text. A split pair joins left and right with
        // a newline, using an empty string for a missing side. Any other value copies the first
        // file's path.
        var text = value switch
        {
            DiffRowViewModel row => row.Text,
            SideBySideRowViewModel pair => pair.IsFullWidth
                ? pair.Left?.Text ?? pair.Right?.Text ?? string.Empty
                : (pair.Left?.Text ?? string.Empty) + Environment.NewLine + (pair.Right?.Text ?? string.Empty),
            _ => Document?.Files.FirstOrDefault()?.Path ?? string.Empty,
        };
        if (!string.IsNullOrEmpty(text))
            await _host.CopyTextAsync(text);
    }

    public void Clear()
    {
        // The media load is cancelled before its state is cleared, so a load still running sees
        // cancellation and stops writing bytes and flags.
        CancelMediaLoad();
        ClearMediaState();
        IsBusy = false;
        Document = null;
        _loadContext = null;
        _softRowLimit = DefaultSoftRowLimit;
        // A new set is assigned rather than cleared, matching Show and RestoreHistoryEntry.
        _expandedFiles = new HashSet<string>(StringComparer.Ordinal);
        _navigationIndex = -1;
        IsSearchOpen = false;
        SearchQuery = string.Empty;
        _searchMatches.Clear();
        _searchMatchIndex = -1;
        SearchCurrentMatch = 0;
        SearchMatchCount = 0;
        Rows.Clear();
        SideBySideRows.Clear();
        // The session is released before DataChanged so the view rebuilding its panes finds no
        // worktree session.
        ReleaseWorktreeSession();
        Notice = _localization.Get("DiffNoPreview");
        CanLoadMoreRows = false;
        TruncationNotice = null;
        DiffStatusText = null;
        OnPropertyChanged(nameof(DiffStatusText));
        // The last file's summary line and floating hunk header go with it.
        ShowSummary = false;
        OnPropertyChanged(nameof(ShowSummary));
        _hunkHeaders = null;
        // The view rebuilds its panes from the emptied rows, so the last file's session goes too.
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Show(DiffDocument? document, DiffLoadContext? context = null)
    {
        // Same reset order as RestoreHistoryEntry: media first, then document and context, then
        // the session, which reads both.
        CancelMediaLoad();
        ClearMediaState();
        Document = document;
        _loadContext = context;
        // A fresh load (refresh) re-creates any worktree-replay session.
        RecreateWorktreeSession();
        // Every load starts at the default limit with only the first file expanded, even if the
        // previous document had more shown.
        _softRowLimit = DefaultSoftRowLimit;
        _expandedFiles = new HashSet<string>(StringComparer.Ordinal);
        _navigationIndex = -1;
        // Collapse all but the first file.
        if (document?.Files is { Length: > 0 } files)
        {
            _expandedFiles.Add(files[0].Path);
        }

        // Append to history — skip when re-rendering the same entry.
        if (document != null
            && document != _history.ElementAtOrDefault(_historyIndex)?.Document)
        {
            // Entries after the current one are dropped before appending. With [A, B, C] at index
            // 0, showing D leaves [A, D] at index 1.
            if (_historyIndex < _history.Count - 1)
            {
                _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            }
            _history.Add(new DiffHistoryEntry(document, context));
            _historyIndex = _history.Count - 1;
        }

        Render(document);
        UpdateStatusText();
        NotifyHistoryChanged();
        // The returned task is not awaited; the call runs until its first awaited read, and its
        // results land later. A later Show, Clear or history step cancels it through
        // CancelMediaLoad.
        LoadMediaAsync(document, context);
    }

    private void UpdateStatusText()
    {
        // Counts rendered rows, including header, skip and notice rows, not diff lines. Additions
        // and deletions come from the document totals, not just the rendered part.
        var lines = Rows.Count;
        var files = Document?.Files.Length ?? 0;
        var additions = Document?.Files.Sum(f => f.Additions) ?? 0;
        var deletions = Document?.Files.Sum(f => f.Deletions) ?? 0;
        DiffStatusText = _localization.Format("DiffStatusLine", lines, files, additions, deletions);
        OnPropertyChanged(nameof(DiffStatusText));
    }

    private void NotifyHistoryChanged()
    {
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoForward));
    }

    public void ShowNotice(string notice)
    {
        // Clear sets the no-preview notice, so the given notice must be assigned after it.
        Clear();
        Notice = notice;
    }

    [RelayCommand]
    private void LoadMoreRows()
    {
        // 5000 becomes 10000; at 50000 further calls keep the limit at 50000.
        _softRowLimit = Math.Min(_softRowLimit + IncrementalLoadStep, HardRowLimit);
        Render(Document);
    }

    [RelayCommand]
    private void LoadAllRows()
    {
        // Expands every file as well, since collapsed files would otherwise still show only their
        // expand notice.
        _softRowLimit = HardRowLimit;
        foreach (var f in Document?.Files ?? ImmutableArray<DiffFile>.Empty)
            _expandedFiles.Add(f.Path);
        Render(Document);
    }

    [RelayCommand]
    private void ExpandFile(DiffFile? file)
    {
        if (file == null)
            return;
        _expandedFiles.Add(file.Path);
        Render(Document);
    }

    [RelayCommand]
    private async Task CopyPatchAsync()
    {
        if (Document is { RawPatch.Length: > 0 })
            await _host.CopyTextAsync(Document.RawPatch);
    }

    [RelayCommand]
    private void ExpandContext(DiffRowViewModel? row)
    {
        var key = row?.ExpandKey;
        // Only folded ContextSkip rows carry a key; once the key is recorded, the re-render shows
        // that run in full.
        if (key == null || key.Length == 0 || row?.RowKind != DiffRowKind.ContextSkip)
            return;
        _expandedContexts.Add(key);
        Render(Document);
    }

    [RelayCommand]
    private void GoBack()
    {
        // Going back rebuilds the worktree session from the entry's context, which would drop
        // unsaved edits, so navigation is refused while they exist.
        if (_historyIndex <= 0 || HasUnsavedWorktreeEdits)
            return;
        _historyIndex--;
        RestoreHistoryEntry();
    }

    [RelayCommand]
    private void GoForward()
    {
        if (_historyIndex < 0 || _historyIndex >= _history.Count - 1 || HasUnsavedWorktreeEdits)
            return;
        _historyIndex++;
        RestoreHistoryEntry();
    }

    private void RestoreHistoryEntry()
    {
        // Restores like Show but leaves the history list unchanged, so back and forward keep their
        // entries.
        var entry = _history[_historyIndex];
        CancelMediaLoad();
        ClearMediaState();
        Document = entry.Document;
        _loadContext = entry.Context;
        RecreateWorktreeSession();
        _softRowLimit = DefaultSoftRowLimit;
        _expandedFiles = new HashSet<string>(StringComparer.Ordinal);
        _navigationIndex = -1;
        if (entry.Document.Files is { Length: > 0 } files)
            _expandedFiles.Add(files[0].Path);
        Render(entry.Document);
        UpdateStatusText();
        NotifyHistoryChanged();
        LoadMediaAsync(entry.Document, entry.Context);
    }

    [RelayCommand]
    private void SetBookmark(int slot)
    {
        if (slot < 0 || slot >= _bookmarks.Length)
            return;
        // Without prior navigation the bookmark points at row 0, the first file header.
        _bookmarks[slot] = _navigationIndex >= 0 ? _navigationIndex : 0;
        Notice = _localization.Format("DiffBookmarkSet", slot + 1);
    }

    [RelayCommand]
    private void GoToBookmark(int slot)
    {
        if (slot < 0 || slot >= _bookmarks.Length || _bookmarks[slot] < 0)
            return;
        var target = _bookmarks[slot];
        // A bookmark beyond the current row count, for example after a re-render with fewer rows,
        // is ignored.
        if (target < Rows.Count)
            ScrollToRowRequested?.Invoke(this, Rows[target]);
    }

    public void RevealFirstDifference()
    {
        // In the worktree session the index is a session row, which equals the view line.
        // Otherwise it is an index into Rows, the first added or removed row.
        if (UsesWorktreeSession)
        {
            if (_worktreeSession == null) return;
            for (var i = 0; i < _worktreeSession.Rows.Count; i++)
            {
                if (_worktreeSession.Rows[i].Kind != DiffEditRowKind.Context)
                {
                    RevealFirstDifferenceRequested?.Invoke(this, i);
                    return;
                }
            }
            return;
        }
        for (var i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].RowKind is DiffRowKind.Added or DiffRowKind.Removed)
            {
                RevealFirstDifferenceRequested?.Invoke(this, i);
                return;
            }
        }
    }


    [RelayCommand]
    private void OpenSearch()
    {
        IsSearchOpen = true;
    }

    [RelayCommand(CanExecute = nameof(CanCloseSearch))]
    private void CloseSearch()
    {
        IsSearchOpen = false;
        SearchQuery = string.Empty;
    }

    private bool CanCloseSearch => IsSearchOpen;

    [RelayCommand]
    private void SearchNext()
    {
        EnsureSearchUpToDate();
        MoveSearch(1);
    }

    [RelayCommand]
    private void SearchPrevious()
    {
        EnsureSearchUpToDate();
        MoveSearch(-1);
    }

    private void EnsureSearchUpToDate()
    {
        // A pending debounced query is applied now, and the timer is stopped so it does not
        // recompute a second time.
        if (_pendingSearchDirty)
        {
            _searchDebounceTimer?.Stop();
            _pendingSearchDirty = false;
            RecomputeSearch();
        }
    }

    partial void OnSearchQueryChanged(string value)
    {
        // Clearing the query runs at once so highlights vanish without waiting for the timer.
        if (value.Length == 0)
        {
            _searchDebounceTimer?.Stop();
            _pendingSearchDirty = false;
            RecomputeSearch();
            return;
        }

        if (SearchDebounceDelay <= TimeSpan.Zero)
        {
            _searchDebounceTimer?.Stop();
            _pendingSearchDirty = false;
            RecomputeSearch();
            return;
        }

        // Each change restarts the timer, so only the last keystroke within the delay triggers a
        // search. Typing "abc" with less than 120 ms between keys gives one search, 120 ms after
        // "c".
        _pendingSearchDirty = true;
        if (_searchDebounceTimer == null)
        {
            // Created on first use and reused; the tick stops the timer, so each restart yields
            // exactly one search.
            _searchDebounceTimer = new DispatcherTimer { Interval = SearchDebounceDelay };
            _searchDebounceTimer.Tick += (_, _) =>
            {
                _searchDebounceTimer!.Stop();
                _pendingSearchDirty = false;
                RecomputeSearch();
            };
        }
        else
        {
            _searchDebounceTimer.Interval = SearchDebounceDelay;
        }
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    private void MoveSearch(int direction)
    {
        if (_searchMatches.Count == 0)
            return;
        // The index wraps both ways. With 4 matches, index 3 and direction +1 gives (3 + 1 + 4) %
        // 4 = 0; index 0 and direction -1 gives (0 - 1 + 4) % 4 = 3.
        _searchMatchIndex = (_searchMatchIndex + direction + _searchMatches.Count) % _searchMatches.Count;
        SearchCurrentMatch = _searchMatchIndex + 1;
        OnPropertyChanged(nameof(SearchStatusText));
        var row = _searchMatches[_searchMatchIndex];
        if (UsesWorktreeSession)
        {
            // Worktree matches are session rows, which the view treats as view lines.
            RevealFirstDifferenceRequested?.Invoke(this, row);
            return;
        }
        if (row >= 0 && row < Rows.Count)
            ScrollToRowRequested?.Invoke(this, Rows[row]);
    }

    private void RecomputeSearch()
    {
        if (UsesWorktreeSession)
        {
            RecomputeWorktreeSearch();
            return;
        }
        // Highlights from the previous query are wiped from every row before scanning.
        _searchMatches.Clear();
        _searchMatchIndex = -1;
        SearchCurrentMatch = 0;
        foreach (var row in Rows)
            row.SearchSpans = ImmutableArray<InlineSpan>.Empty;

        var query = SearchQuery;
        if (query.Length > 0)
        {
            var matchesByRow = new Dictionary<DiffRowViewModel, List<InlineSpan>>();
            for (var i = 0; i < Rows.Count; i++)
            {
                var row = Rows[i];
                // Header, marker and skip rows are not searched, so their text never produces a
                // match.
                if (row.RowKind is DiffRowKind.FileHeader or DiffRowKind.HunkHeader or DiffRowKind.NoNewline or DiffRowKind.ContextSkip)
                    continue;
                var text = row.Text;
                if (text.Length == 0)
                    continue;
                var start = 0;
                // The scan is case-insensitive and does not overlap: "aa" in "aaaa" matches at 0
                // and 2.
                while (start <= text.Length - query.Length)
                {
                    var index = text.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
                    if (index < 0)
                        break;
                    if (!matchesByRow.TryGetValue(row, out var rowList))
                    {
                        rowList = new List<InlineSpan>();
                        matchesByRow[row] = rowList;
                    }
                    rowList.Add(new InlineSpan(index, query.Length, InlineSpanKind.Search));
                    _searchMatches.Add(i);
                    start = index + Math.Max(1, query.Length);
                }
            }
            // Spans are gathered per row first and assigned once, so each row raises one change.
            // AsImmutableArray wraps the new array without copying it.
            foreach (var (row, spans) in matchesByRow)
                row.SearchSpans = ImmutableCollectionsMarshal.AsImmutableArray(spans.ToArray());
        }
        SearchMatchCount = _searchMatches.Count;
        // After a recompute the first match is current, but the view is not scrolled until Next or
        // Previous is used.
        _searchMatchIndex = _searchMatches.Count > 0 ? 0 : -1;
        SearchCurrentMatch = _searchMatches.Count > 0 ? 1 : 0;
        OnPropertyChanged(nameof(SearchStatusText));
        SearchHighlightsChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void GoToPreviousHunk() => NavigateTo(DiffRowKind.HunkHeader, -1);

    [RelayCommand]
    private void GoToNextHunk() => NavigateTo(DiffRowKind.HunkHeader, 1);

    [RelayCommand]
    private void GoToPreviousFile() => NavigateTo(DiffRowKind.FileHeader, -1);

    [RelayCommand]
    private void GoToNextFile() => NavigateTo(DiffRowKind.FileHeader, 1);

    private void NavigateTo(DiffRowKind kind, int direction)
    {
        // Navigate through the hunks of the worktree session.
        if (UsesWorktreeSession && kind == DiffRowKind.HunkHeader)
        {
            // Only hunk navigation has a worktree path; file navigation always walks Rows.
            NavigateWorktreeHunk(direction);
            return;
        }

        var indices = Rows
            .Select((row, index) => (row, index))
            .Where(x => x.row.RowKind == kind)
            .Select(x => x.index)
            .ToList();
        if (indices.Count == 0)
            return;

        // Navigation clamps instead of wrapping. With headers at 1, 10 and 40 and current 10,
        // forward gives 40, and another forward stays at 40 and raises nothing. From no position,
        // forward goes to the first header and backward to the last.
        var current = _navigationIndex;
        int target;
        if (current < 0)
        {
            target = direction > 0 ? indices[0] : indices[^1];
        }
        else if (direction > 0)
        {
            var next = indices.FindIndex(i => i > current);
            target = next >= 0 ? indices[next] : indices[^1];
        }
        else
        {
            var prev = indices.FindLastIndex(i => i < current);
            target = prev >= 0 ? indices[prev] : indices[0];
        }

        if (target != _navigationIndex)
        {
            _navigationIndex = target;
            ScrollToRowRequested?.Invoke(this, Rows[target]);
        }
    }

    [RelayCommand]
    private void OpenWithSystem()
    {
        // Prefers the path resolved by the media load. Otherwise the new bytes are written to a
        // temporary file once, and that path is reused on later calls.
        var path = _openPath;
        if (path == null && _newBytes is { Length: > 0 })
        {
            if (Document?.Files is { Length: > 0 } files)
            {
                path = WriteTempBlob(files[0].Path, _newBytes);
                _tempOpenPath = path;
                _openPath = path;
            }
        }

        if (!string.IsNullOrEmpty(path))
            _host.OpenWithDefaultApp(path);
    }

    [RelayCommand]
    private void OpenOldWithSystem()
    {
        if (_oldBytes is not { Length: > 0 })
            return;
        if (Document?.Files is not { Length: > 0 } files)
            return;

        // The "old-" prefix does not change the extension the temporary file gets. This path is
        // not stored in _tempOpenPath, so ClearMediaState does not delete it.
        var path = WriteTempBlob("old-" + files[0].Path, _oldBytes);
        _host.OpenWithDefaultApp(path);
    }

    private void Render(DiffDocument? document)
    {
        // Both lists are emptied first; side-by-side pairs are rebuilt from Rows at the end.
        Rows.Clear();
        SideBySideRows.Clear();
        CanLoadMoreRows = false;
        TruncationNotice = null;
        if (document == null)
        {
            return;
        }

        if (document.Files.Length == 0)
        {
            // An empty document still updates the summary, which then hides itself because there
            // are no files.
            Notice = _localization.Get("DiffNoChanges");
            UpdateSummary(document);
            return;
        }

        Notice = null;
        UpdateSummary(document);

        var rows = new List<DiffRowViewModel>();
        var rendered = 0;
        var stopped = false;
        foreach (var file in document.Files)
        {
            // The syntax cache lives for one file and is keyed by line text, so identical lines in
            // that file are tokenized only once.
            var syntaxLanguage = SyntaxLanguageDetector.Detect(file.Path);
            var syntaxCache = new Dictionary<string, ImmutableArray<SyntaxSpan>>(StringComparer.Ordinal);

            rows.Add(new DiffRowViewModel
            {
                RowKind = DiffRowKind.FileHeader,
                Text = file.DisplayPath,
                File = file,
                ShowFileStats = true,
                FileAddedText = file.Additions > 0 ? $"+{file.Additions.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : null,
                FileRemovedText = file.Deletions > 0 ? $"−{file.Deletions.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : null,
            });

            // IsLfsPointer is set by the media load of the first file, but it is checked for every
            // file in this loop. The re-render after detection shows the LFS notice row.
            if (file.IsBinary || IsLfsPointer)
            {
                rows.Add(new DiffRowViewModel
                {
                    RowKind = DiffRowKind.Notice,
                    Text = !IsLfsPointer
                        ? _localization.Get("DiffBinary")
                        : LfsNotice ?? _localization.Get("DiffLfsPointer"),
                    File = file
                });
                continue;
            }

            // Collapsed files get one expand notice instead of hunks; a document with a single
            // file is always expanded.
            if (!(_expandedFiles.Contains(file.Path) || document.Files.Length <= 1))
            {
                rows.Add(new DiffRowViewModel
                {
                    RowKind = DiffRowKind.Notice,
                    Text = _localization.Get("DiffExpandFile"),
                    File = file,
                });
                continue;
            }

            foreach (var hunk in file.Hunks)
            {
                // Checked before each hunk header, so truncation never leaves a header without
                // lines.
                if (rendered >= _softRowLimit)
                {
                    MarkTruncated(rows, rendered);
                    stopped = true;
                    break;
                }

                rows.Add(new DiffRowViewModel
                {
                    RowKind = DiffRowKind.HunkHeader,
                    Text = hunk.Header,
                    File = file,
                    Hunk = hunk,
                });

                // Inline spans are computed per hunk and only while WordLevel is on; without them
                // the rows carry no inline spans.
                IReadOnlyDictionary<DiffLine, ImmutableArray<InlineSpan>>? inlineByLine =
                    WordLevel ? InlineDiffCalculator.ComputeForHunk(hunk) : null;

                var contextRun = new List<DiffLine>();
                var contextRunStart = 0;

                bool FlushContextRun(int hunkIndex)
                {
                    if (contextRun.Count == 0)
                        return false;
                    var expandKey = $"{file.Path}|{hunk.Header}|{hunkIndex}";
                    if (contextRun.Count >= ContextFoldThreshold && !_expandedContexts.Contains(expandKey))
                    {
                        rows.Add(new DiffRowViewModel
                        {
                            RowKind = DiffRowKind.ContextSkip,
                            Text = _localization.Format("DiffContextSkipped", contextRun.Count),
                            OldLineNumber = "⋯",
                            NewLineNumber = "⋯",
                            File = file,
                            Hunk = hunk,
                            SkipCount = contextRun.Count,
                            ExpandKey = expandKey,
                        });
                        rendered++;
                        contextRun.Clear();
                        return false;
                    }
                    // The post-increment advances the counter even for the line that hits the
                    // limit. With a limit of 5000 and 4998 counted, two lines are added and the
                    // third makes 5001. MarkTruncated then reports Math.Min(5001, 5000) = 5000.
                    for (var ci = 0; ci < contextRun.Count; ci++)
                    {
                        var ctxLine = contextRun[ci];
                        var ctxIdx = contextRunStart + ci;
                        if (rendered++ >= _softRowLimit)
                        {
                            MarkTruncated(rows, rendered);
                            contextRun.Clear();
                            return true;
                        }
                        rows.Add(BuildLineRow(file, hunk, ctxLine, ctxIdx, inlineByLine, syntaxLanguage, syntaxCache));
                    }
                    contextRun.Clear();
                    return false;
                }

                for (var lineIndex = 0; lineIndex < hunk.Lines.Length;)
                {
                    if (rendered >= _softRowLimit)
                    {
                        MarkTruncated(rows, rendered);
                        stopped = true;
                        break;
                    }
                    if (rendered > HardRowLimit)
                    {
                        rows.Add(new DiffRowViewModel
                        {
                            RowKind = DiffRowKind.Notice,
                            Text = _localization.Format("DiffTruncated", HardRowLimit)
                        });
                        stopped = true;
                        break;
                    }

                    var line = hunk.Lines[lineIndex];
                    // Changes-only drops context lines without skip rows, while each row keeps its
                    // original index in the hunk for line-level staging.
                    if (ShowChangesOnly)
                    {
                        if (line.Kind != DiffLineKind.Context)
                        {
                            rows.Add(BuildLineRow(file, hunk, line, lineIndex, inlineByLine, syntaxLanguage, syntaxCache));
                            rendered++;
                        }
                        lineIndex++;
                        continue;
                    }

                    if (line.Kind == DiffLineKind.Context)
                    {
                        // The index of the run's first line is recorded so an expanded run keeps
                        // the right in-hunk indexes.
                        if (contextRun.Count == 0)
                            contextRunStart = lineIndex;
                        contextRun.Add(line);
                        lineIndex++;
                        continue;
                    }

                    // Pending context is written before the changed line so the rows stay in hunk
                    // order.
                    if (FlushContextRun(lineIndex))
                    {
                        stopped = true;
                        break;
                    }

                    rows.Add(BuildLineRow(file, hunk, line, lineIndex, inlineByLine, syntaxLanguage, syntaxCache));
                    rendered++;
                    lineIndex++;
                }

                // Context at the end of a hunk is flushed with the key index Lines.Length. Once
                // stopped, the flush is skipped.
                if (stopped || FlushContextRun(hunk.Lines.Length))
                {
                    stopped = true;
                    break;
                }
            }

            if (stopped)
                break;
        }

        // Rows are added in one batch after building.
        Rows.AddRange(rows);

        // Re-run search highlighting when rows are rebuilt by word-level/changes-only.
        if (IsSearchOpen && SearchQuery.Length > 0)
            RecomputeSearch();

        // Pairs are derived from the finished Rows, so search spans set above show up in both
        // layouts.
        if (SideBySide)
        {
            BuildSideBySide();
        }

        UpdateStatusText();
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Totals cover every file in the document, whether or not it was rendered or expanded.
    /// </summary>
    private void UpdateSummary(DiffDocument document)
    {
        var files = document.Files.Length;
        var additions = document.Files.Sum(f => f.Additions);
        var deletions = document.Files.Sum(f => f.Deletions);
        FilesChanged = files;
        TotalAdditions = additions;
        TotalDeletions = deletions;
        ShowSummary = files > 0;
        SummaryText = files > 0
            ? _localization.Format("DiffSummaryLine", files, additions, deletions)
            : null;
        OnPropertyChanged(nameof(FilesChanged));
        OnPropertyChanged(nameof(TotalAdditions));
        OnPropertyChanged(nameof(TotalDeletions));
        OnPropertyChanged(nameof(ShowSummary));
        OnPropertyChanged(nameof(SummaryText));
    }

    private static ImmutableArray<SyntaxSpan> GetSyntaxSpans(
        string lineText,
        SyntaxLanguage language,
        Dictionary<string, ImmutableArray<SyntaxSpan>> cache)
    {
        // Plain text and empty lines get no syntax spans, and nothing is cached for them.
        if (language == SyntaxLanguage.PlainText || lineText.Length == 0)
            return ImmutableArray<SyntaxSpan>.Empty;
        if (cache.TryGetValue(lineText, out var cached))
            return cached;
        var spans = SyntaxHighlighter.TokenizeLine(lineText, language);
        cache[lineText] = spans;
        return spans;
    }

    private DiffRowViewModel BuildLineRow(
        DiffFile file,
        DiffHunk hunk,
        DiffLine line,
        int index,
        IReadOnlyDictionary<DiffLine, ImmutableArray<InlineSpan>>? inlineByLine,
        SyntaxLanguage syntaxLanguage,
        Dictionary<string, ImmutableArray<SyntaxSpan>> syntaxCache)
    {
        // Inline spans are looked up by the DiffLine object; a line missing from the map gets
        // none.
        var inlineSpans = inlineByLine != null && inlineByLine.TryGetValue(line, out var spans)
            ? spans
            : ImmutableArray<InlineSpan>.Empty;
        // The no-newline marker gets fixed text and no syntax coloring, whatever the file
        // language.
        var syntaxSpans = line.Kind == DiffLineKind.NoNewline
            ? ImmutableArray<SyntaxSpan>.Empty
            : GetSyntaxSpans(line.Text, syntaxLanguage, syntaxCache);
        return new DiffRowViewModel
        {
            RowKind = MapKind(line.Kind),
            Text = line.Kind == DiffLineKind.NoNewline
                ? "\\ No newline at end of file"
                : line.Text,
            OldLineNumber = line.OldLineNumber?.ToString(),
            NewLineNumber = line.NewLineNumber?.ToString(),
            File = file,
            Hunk = hunk,
            LineIndexInHunk = index,
            InlineSpans = inlineSpans,
            SyntaxSpans = syntaxSpans,
        };
    }

    private void MarkTruncated(List<DiffRowViewModel> rows, int rendered)
    {
        // Loading more is offered only while the soft limit is below the hard limit; at 50000 the
        // notice stays but the command has nothing left to add.
        CanLoadMoreRows = _softRowLimit < HardRowLimit;
        TruncationNotice = _localization.Format(
            "DiffSoftTruncated",
            Math.Min(rendered, _softRowLimit));
        rows.Add(new DiffRowViewModel
        {
            RowKind = DiffRowKind.Notice,
            Text = TruncationNotice,
        });
    }

    private async Task LoadMediaAsync(DiffDocument? document, DiffLoadContext? context)
    {
        if (context == null || document == null)
        {
            return;
        }

        // Only the first file is inspected. An empty document gets a placeholder with an empty
        // path, whose reads decide what follows.
        var file = document.Files.Length == 0
            ? new DiffFile { Path = string.Empty, Kind = ChangeKind.Modified }
            : document.Files[0];
        var cancellation = new CancellationTokenSource();
        _mediaCancellation = cancellation;
        IsMediaLoading = true;

        try
        {
            var oldPath = file.OldPath ?? file.Path;
            var newPath = file.Path;
            // The old side is read under the old path when the file was renamed. The reads run one
            // after the other with the same token.
            _oldBytes = await _media.ReadSideAsync(context, oldPath, oldSide: true, cancellationToken: cancellation.Token);
            _newBytes = await _media.ReadSideAsync(context, newPath, oldSide: false, cancellationToken: cancellation.Token);

            // Cancellation is checked once both reads have returned, before any visible state is
            // changed.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            // Either blob, or the first five content lines of the diff text, can mark the file as
            // an LFS pointer. The document is then re-rendered so its rows show the LFS notice
            // instead of pointer text.
            if (GitLfsPointer.IsPointer(_newBytes) || GitLfsPointer.IsPointer(_oldBytes) || LooksLikeLfsPointerText(file))
            {
                IsLfsPointer = true;
                LfsNotice = _localization.Get("DiffLfsPointer");
                ShowBinaryActions = false;
                ShowImageComparison = false;
                Notice = LfsNotice;
                Render(document);
                return;
            }

            var extension = Path.GetExtension(newPath);
            var isImage = ImageExtensions.Contains(extension);
            var oldSize = _oldBytes?.LongLength ?? 0L;
            var newSize = _newBytes?.LongLength ?? 0L;

            // Image handling needs at least one side with content; two empty sides fall through to
            // the binary check.
            if (isImage && (oldSize > 0 || newSize > 0))
            {
                if (oldSize > MaxImageBytes || newSize > MaxImageBytes)
                {
                    ShowImageComparison = false;
                    ShowBinaryActions = true;
                    BinarySizeSummary = _localization.Format(
                        "DiffImageTooLarge",
                        ByteSizeText.Format(oldSize),
                        ByteSizeText.Format(newSize));
                    ResolveOpenPath(context, newPath);
                    return;
                }

                // A side that fails to decode becomes null. If both fail, the binary size summary
                // is shown instead of the comparison.
                OldImage = TryCreateBitmap(_oldBytes);
                NewImage = TryCreateBitmap(_newBytes);
                OldSizeText = FormatImageLabel(_oldBytes, OldImage);
                NewSizeText = FormatImageLabel(_newBytes, NewImage);
                ShowImageComparison = OldImage != null || NewImage != null;
                if (!ShowImageComparison)
                {
                    ShowBinaryActions = true;
                    BinarySizeSummary = _localization.Format(
                        "DiffBinarySizeChange",
                        ByteSizeText.Format(oldSize),
                        ByteSizeText.Format(newSize));
                }
                else
                {
                    ShowBinaryActions = false;
                    BinarySizeSummary = null;
                }

                ResolveOpenPath(context, newPath);
                return;
            }

            // Non-images count as binary when git says so or either side has a NUL byte in its
            // first 8000 bytes. Text files leave every media flag cleared.
            if (file.IsBinary || IsLikelyBinary(_oldBytes) || IsLikelyBinary(_newBytes))
            {
                ShowBinaryActions = true;
                ShowImageComparison = false;
                BinarySizeSummary = _localization.Format(
                    "DiffBinarySizeChange",
                    ByteSizeText.Format(oldSize),
                    ByteSizeText.Format(newSize));
                ResolveOpenPath(context, newPath);
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer load.
        }
        catch (Exception ex)
        {
            // Errors from a load that has not been cancelled are shown as the notice; errors after
            // cancellation are dropped.
            if (!cancellation.IsCancellationRequested)
            {
                Notice = ex.Message;
            }
        }
        finally
        {
            // Only the load that still owns the token may clear the shared field and the loading
            // flag. A superseded load leaves both to its successor.
            if (ReferenceEquals(_mediaCancellation, cancellation))
            {
                _mediaCancellation = null;
                IsMediaLoading = false;
            }

            cancellation.Dispose();
        }
    }

    private void ResolveOpenPath(DiffLoadContext context, string relativePath)
    {
        try
        {
            // A file existing at the repository-relative path is opened directly. Malformed paths
            // fall through to the temporary copy.
            var fullPath = Path.GetFullPath(Path.Combine(context.RepositoryPath, relativePath));
            if (File.Exists(fullPath))
            {
                _openPath = fullPath;
                return;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
        {
        }

        // Without a file on disk, the new bytes are copied to a temporary file. If there are no
        // new bytes, _openPath stays null.
        if (_newBytes is { Length: > 0 })
        {
            _tempOpenPath = WriteTempBlob(relativePath, _newBytes);
            _openPath = _tempOpenPath;
        }
    }

    private static string WriteTempBlob(string relativePath, byte[] bytes)
    {
        // Keeps the extension so the default app can be picked by type. "img/logo.png" becomes
        // "<temp>/MultiGitGui/<32 hex digits>.png"; a path without an extension gets ".bin".
        var ext = Path.GetExtension(relativePath);
        if (string.IsNullOrEmpty(ext))
            ext = ".bin";
        var tempPath = Path.Combine(
            Path.GetTempPath(),
            "MultiGitGui",
            Guid.NewGuid().ToString("N") + ext);
        Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);
        File.WriteAllBytes(tempPath, bytes);
        return tempPath;
    }

    private static Bitmap? TryCreateBitmap(byte[]? bytes)
    {
        // Null or empty bytes, and any exception while decoding, both give null.
        if (bytes is not { Length: > 0 })
            return null;
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    private string FormatImageLabel(byte[]? bytes, Bitmap? bitmap)
    {
        var size = ByteSizeText.Format(bytes?.Length ?? 0);
        if (bitmap == null)
        {
            // Null bytes mean that side does not exist, which shows the missing label. Bytes that
            // do not decode show only their size; a decoded image adds width and height.
            return bytes == null
                ? _localization.Get("DiffSideMissing")
                : size;
        }

        return _localization.Format(
            "DiffImageSize",
            bitmap.PixelSize.Width,
            bitmap.PixelSize.Height,
            size);
    }

    private static bool LooksLikeLfsPointerText(DiffFile file)
    {
        // Context, added and removed lines are joined with '\n', up to five of them, and the
        // joined text is checked as one pointer.
        if (file.Hunks.Length == 0)
            return false;
        var text = string.Join(
            '\n',
            file.Hunks
                .SelectMany(h => h.Lines)
                .Where(l => l.Kind is DiffLineKind.Context or DiffLineKind.Added or DiffLineKind.Removed)
                .Take(5)
                .Select(l => l.Text));
        return GitLfsPointer.IsPointer(text);
    }

    private static bool IsLikelyBinary(byte[]? bytes)
    {
        if (bytes is not { Length: > 0 })
            return false;
        // Only the first 8000 bytes are scanned; a NUL byte after that is not seen.
        var limit = Math.Min(bytes.Length, 8000);
        for (var i = 0; i < limit; i++)
        {
            if (bytes[i] == 0)
                return true;
        }
        return false;
    }

    private void CancelMediaLoad()
    {
        _mediaCancellation?.Cancel();
        _mediaCancellation?.Dispose();
        _mediaCancellation = null;
        // The cancelled load no longer owns the token, so its finally block skips the flag; it is
        // cleared here instead.
        IsMediaLoading = false;
    }

    private void ClearMediaState()
    {
        // Bitmaps are disposed before their references are dropped.
        OldImage?.Dispose();
        NewImage?.Dispose();
        OldImage = null;
        NewImage = null;
        OldSizeText = null;
        NewSizeText = null;
        ShowImageComparison = false;
        ShowBinaryActions = false;
        BinarySizeSummary = null;
        IsLfsPointer = false;
        LfsNotice = null;
        _oldBytes = null;
        _newBytes = null;
        _openPath = null;

        // The temporary copy is deleted on a best-effort basis, and the field is reset either way.
        if (!string.IsNullOrEmpty(_tempOpenPath))
        {
            try
            {
                File.Delete(_tempOpenPath);
            }
            catch
            {
                // Best effort cleanup of the temporary copy.
            }

            _tempOpenPath = null;
        }
    }

    private void BuildSideBySide()
    {
        var removed = new List<DiffRowViewModel>();
        var added = new List<DiffRowViewModel>();
        var rows = new List<SideBySideRowViewModel>();

        // Consecutive removed and added rows form one block, which SideBySideAligner pairs by
        // text. An index of -1 in a pair leaves that column empty.
        void FlushChangeBlock()
        {
            foreach (var pair in SideBySideAligner.Align(
                         removed.Select(r => r.Text).ToList(),
                         added.Select(i => i.Text).ToList()))
            {
                rows.Add(new SideBySideRowViewModel
                {
                    Left = pair.RemovedIndex >= 0 ? removed[pair.RemovedIndex] : null,
                    Right = pair.AddedIndex >= 0 ? added[pair.AddedIndex] : null,
                });
            }

            removed.Clear();
            added.Clear();
        }

        foreach (var row in Rows)
        {
            switch (row.RowKind)
            {
                case DiffRowKind.Added:
                    added.Add(row);
                    continue;
                case DiffRowKind.Removed:
                    removed.Add(row);
                    continue;
                // Any other row closes the current block. Context rows show on both sides; file
                // headers, hunk headers and notices span the full width on the left only. Marker
                // and skip rows sit in the left column only.
                default:
                    FlushChangeBlock();
                    rows.Add(new SideBySideRowViewModel
                    {
                        Left = row,
                        Right = row.RowKind == DiffRowKind.Context ? row : null,
                        IsFullWidth = row.RowKind
                            is DiffRowKind.FileHeader
                            or DiffRowKind.HunkHeader
                            or DiffRowKind.Notice,
                    });
                    break;
            }
        }

        FlushChangeBlock();
        SideBySideRows.AddRange(rows);
    }

    private static DiffRowKind MapKind(DiffLineKind kind)
    {
        // Every other line kind, including ones added later, is shown as context.
        return kind switch
        {
            DiffLineKind.Added => DiffRowKind.Added,
            DiffLineKind.Removed => DiffRowKind.Removed,
            DiffLineKind.NoNewline => DiffRowKind.NoNewline,
            _ => DiffRowKind.Context,
        };
    }

    /// <summary>
    /// Caches the diff code view's right-click selection so a following
    /// Diff-menu command (revert / stage / unstage by block) keeps working.
    /// </summary>
    public void PushBlockSelection(DiffEditSide? side, IReadOnlyList<int> viewLines)
    {
        // The view lines are stored as given and resolved later through the mapping of the session
        // built when they were selected.
        _blockSide = side;
        _blockViewLines = viewLines;
    }

    /// <summary>
    /// Builds a fresh diff edit session from the current rendering mode
    /// (side-by-side or unified), applying word-level spans and search
    /// highlights into the session rows. A worktree replay binds the live
    /// worktree session — and thus its edit buffer — instead
    /// (<see cref="BindWorktreeSessionForView"/>).
    /// </summary>
    public DiffEditSession? BuildSessionForView()
    {
        // A worktree session takes precedence over the layout, so both layouts bind the same live
        // session.
        if (UsesWorktreeSession)
        {
            return BindWorktreeSessionForView();
        }

        if (SideBySide)
        {
            var result = BuildSideBySideSession();
            return result;
        }
        return BuildUnifiedSession();
    }

    /// <summary>
    /// Side-by-side code view: left/right are the rendered columns, blank
    /// rows pad the shorter side so clicks at a given visual line work on
    /// either pane. Full-width rows (file header, hunk header, notice)
    /// populate both columns identically so selection stays usable on
    /// either pane.
    /// </summary>
    private DiffEditSession? BuildSideBySideSession()
    {
        if (SideBySideRows.Count == 0)
        {
            return null;
        }

        var left = new string?[SideBySideRows.Count];
        var right = new string?[SideBySideRows.Count];
        var viewLineMapping = new List<(int, int)>();

        for (var i = 0; i < SideBySideRows.Count; i++)
        {
            var pair = SideBySideRows[i];
            left[i] = pair.Left?.Text;
            right[i] = pair.Right?.Text;
            // A full-width row with no right side gets the left text copied, so both panes show
            // the header.
            if (pair.IsFullWidth && left[i] != null && right[i] == null)
            {
                right[i] = left[i];
            }

            // The mapping records Rows indexes found by reference; a full-width pair maps its
            // right column to the left row's index.
            var li = pair.Left != null ? FindRowIndex(pair.Left) : -1;
            var ri = pair.IsFullWidth ? li : pair.Right != null ? FindRowIndex(pair.Right) : -1;
            viewLineMapping.Add((li, ri));
        }

        var session = DiffEditSession.CreateFromAlignedRows(left, right);
        // Both the snapshot and the mapping are replaced on every build, so selections resolve
        // against the latest session.
        _sessionRows = session.Rows.ToList();
        _viewLineMapping = viewLineMapping;
        BuildHunkHeadersFromSideBySide();

        // Session rows are created from these arrays one to one, so session row i matches pair i.
        for (var i = 0; i < session.Rows.Count && i < SideBySideRows.Count; i++)
        {
            var rowPair = SideBySideRows[i];
            var sessRow = session.Rows[i];
            if (WordLevel)
            {
                sessRow.LeftWordSpans = rowPair.Left?.InlineSpans ?? ImmutableArray<InlineSpan>.Empty;
                sessRow.RightWordSpans = rowPair.Right?.InlineSpans ?? ImmutableArray<InlineSpan>.Empty;
            }
            else
            {
                sessRow.LeftWordSpans = ImmutableArray<InlineSpan>.Empty;
                sessRow.RightWordSpans = ImmutableArray<InlineSpan>.Empty;
            }
            sessRow.LeftSearchSpans = rowPair.Left?.SearchSpans ?? ImmutableArray<InlineSpan>.Empty;
            sessRow.RightSearchSpans = rowPair.Right?.SearchSpans ?? ImmutableArray<InlineSpan>.Empty;
        }

        return session;
    }

    /// <summary>
    /// Unified code view: each row appears once, mirrored into both buffers
    /// with its row kind; word-level and search spans are copied to both sides.
    /// </summary>
    private DiffEditSession? BuildUnifiedSession()
    {
        if (Rows.Count == 0)
        {
            return null;
        }

        // Each row's text goes into both buffers together with its kind; the view-line mapping is
        // the identity (i, i).
        var mirror = new string?[Rows.Count];
        var kinds = new DiffEditRowKind[Rows.Count];
        var viewLineMapping = new List<(int, int)>();
        for (var i = 0; i < Rows.Count; i++)
        {
            mirror[i] = Rows[i].Text;
            kinds[i] = Rows[i].RowKind switch
            {
                DiffRowKind.Added => DiffEditRowKind.Added,
                DiffRowKind.Removed => DiffEditRowKind.Removed,
                _ => DiffEditRowKind.Context,
            };
            viewLineMapping.Add((i, i));
        }

        var session = DiffEditSession.CreateFromMirrorRows(mirror, kinds);
        _sessionRows = session.Rows.ToList();
        _viewLineMapping = viewLineMapping;
        BuildHunkHeadersFromUnified();

        for (var i = 0; i < session.Rows.Count && i < Rows.Count; i++)
        {
            var rowVm = Rows[i];
            var sessRow = session.Rows[i];
            if (WordLevel)
            {
                sessRow.LeftWordSpans = rowVm.InlineSpans;
                sessRow.RightWordSpans = rowVm.InlineSpans;
            }
            else
            {
                sessRow.LeftWordSpans = ImmutableArray<InlineSpan>.Empty;
                sessRow.RightWordSpans = ImmutableArray<InlineSpan>.Empty;
            }
            // Search spans are copied whether or not WordLevel is on.
            var searchOnly = rowVm.SearchSpans;
            sessRow.LeftSearchSpans = searchOnly;
            sessRow.RightSearchSpans = searchOnly;
        }

        return session;
    }

    private int FindRowIndex(DiffRowViewModel? row)
    {
        if (row is null)
        {
            return -1;
        }

        // Matches by reference, so an equal but different row object is not found.
        for (var i = 0; i < Rows.Count; i++)
        {
            if (ReferenceEquals(Rows[i], row))
            {
                return i;
            }
        }

        return -1;
    }

    public DiffRowViewModel? MapViewLineToRow(int viewLine, DiffEditSide side)
    {
        // Returns null for a view line outside the mapping or an empty column.
        if (_viewLineMapping == null || _sessionRows == null || viewLine < 0 || viewLine >= _viewLineMapping.Count)
            return null;
        var (leftIdx, rightIdx) = _viewLineMapping[viewLine];
        var targetIdx = side == DiffEditSide.Left ? leftIdx : rightIdx;
        return targetIdx >= 0 && targetIdx < Rows.Count ? Rows[targetIdx] : null;
    }

    public string? GetHunkHeaderAtViewLine(int viewLine)
    {
        if (_hunkHeaders == null || _hunkHeaders.Count == 0)
            return null;
        var lo = 0;
        var hi = _hunkHeaders.Count - 1;
        var candidate = -1;
        while (lo <= hi)
        {
            var mid = (lo + hi) >> 1;
            if (_hunkHeaders[mid].codeViewLine <= viewLine)
            {
                candidate = mid;
                lo = mid + 1;
            }
            else
                hi = mid - 1;
        }
        return candidate >= 0 ? _hunkHeaders[candidate].header : null;
    }

    private void BuildHunkHeadersFromSideBySide()
    {
        // Header positions are pair indexes, which are the view lines of the side-by-side editor.
        _hunkHeaders = new List<(int, string)>();
        for (var i = 0; i < SideBySideRows.Count; i++)
        {
            var pair = SideBySideRows[i];
            if (pair.Left?.RowKind == DiffRowKind.HunkHeader)
                _hunkHeaders.Add((i, pair.Left.Text));
        }
    }

    private void BuildHunkHeadersFromUnified()
    {
        _hunkHeaders = new List<(int, string)>();
        for (var i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].RowKind == DiffRowKind.HunkHeader)
                _hunkHeaders.Add((i, Rows[i].Text));
        }
    }

    public (DiffFile file, IReadOnlyList<DiffHunk> hunks)? GetSelectedHunks()
    {
        if (UsesWorktreeSession)
            return GetWorktreeSelectedHunks();

        var blockRows = CollectBlockRows();
        if (blockRows.Count == 0)
            return null;
        // Only hunks of the file of the first mapped row are returned, in selection order and
        // without duplicates.
        var file = blockRows[0].File;
        var hunks = blockRows
            .Where(r => ReferenceEquals(r.File, file) && r.Hunk is not null)
            .Select(r => r.Hunk!)
            .Distinct()
            .ToList();
        return (file, hunks);
    }

    public (DiffFile file, DiffHunk hunk, HashSet<int> indices)? GetSelectedLines()
    {
        if (UsesWorktreeSession)
            return GetWorktreeSelectedLines();

        var blockRows = CollectBlockRows();
        // Only selectable rows with an in-hunk index count. A selection spanning two hunks returns
        // null, so line-level actions are not offered.
        var lineRows = blockRows.Where(r => r.IsSelectable && r.LineIndexInHunk >= 0).ToList();
        if (lineRows.Count == 0)
            return null;
        var file = lineRows[0].File;
        var hunk = lineRows[0].Hunk;
        if (lineRows.Any(r => !ReferenceEquals(r.Hunk, hunk)))
            return null;
        var indices = new HashSet<int>();
        foreach (var row in lineRows)
            indices.Add(row.LineIndexInHunk);
        return (file, hunk, indices);
    }

    private List<DiffRowViewModel> CollectBlockRows()
    {
        // Without a side or any lines the result is an empty list; view lines that do not map to a
        // row are skipped.
        if (_blockSide == null || _blockViewLines.Count == 0)
            return new List<DiffRowViewModel>();
        var side = _blockSide.Value;
        var rows = new List<DiffRowViewModel>(_blockViewLines.Count);
        foreach (var viewLine in _blockViewLines)
        {
            var row = MapViewLineToRow(viewLine, side);
            if (row is not null)
                rows.Add(row);
        }
        return rows;
    }

    public void ClearSelection()
    {
        // Drops the cached block and clears the selected flag of every unified row.
        _blockSide = null;
        _blockViewLines = Array.Empty<int>();
        foreach (var row in Rows)
            row.IsSelected = false;
    }

    // ------------------------------------------------------------------
    // Editable worktree diff replay + save
    // ------------------------------------------------------------------

    private DiffEditSession? _worktreeSession;

    /// <summary>
    /// Raised after a successful save so the caller can refresh to the new
    /// working tree.
    /// </summary>
    public event EventHandler? WorktreeSaved;

    /// <summary>
    /// Fired right before a discard/refresh rebuilds the worktree session,
    /// so the view can tear down its edit binding first.
    /// </summary>
    public event EventHandler? WorktreeReloadStarting;

    /// <summary>Fired after the worktree session has been rebuilt.</summary>
    public event EventHandler? WorktreeReloaded;

    public void NotifyWorktreeReloadStarting()
    {
        WorktreeReloadStarting?.Invoke(this, EventArgs.Empty);
    }

    public void NotifyWorktreeReloaded()
    {
        WorktreeReloaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>True while the document is a worktree (index-to-disk) replay.</summary>
    public bool UsesWorktreeSession => _worktreeSession is not null;

    /// <summary>The right pane is an editable surface only for a worktree replay.</summary>
    public bool RightPaneIsReadOnly => _worktreeSession is null;

    /// <summary>The unified surface is editable only for a worktree replay.</summary>
    public bool UnifiedPaneIsReadOnly => _worktreeSession is null;

    /// <summary>The notice explaining why editing is read-only, or null.</summary>
    public string? WorktreeReadOnlyReason => _loadContext?.WorktreeReadOnlyReason;

    public bool HasUnsavedWorktreeEdits => _worktreeSession is { IsDirty: true };

    /// <summary>
    /// Saving needs unsaved edits and a worktree edit in the load context, which holds the target
    /// path and encoding.
    /// </summary>
    public bool CanSaveWorktree => HasUnsavedWorktreeEdits && _loadContext?.WorktreeEdit is not null;

    [ObservableProperty]
    private string? _worktreeSaveStatus;

    /// <summary>Recreates the edit session for a worktree replay load.</summary>
    internal void RecreateWorktreeSession()
    {
        // Always releases the old session first. A context without a worktree edit leaves no
        // session, which makes the panes read-only.
        ReleaseWorktreeSession();
        var edit = _loadContext?.WorktreeEdit;
        if (edit is null)
        {
            NotifyWorktreeState();
            return;
        }
        // The session is built from the edit's two texts and the current document, so Document
        // must already be assigned.
        _worktreeSession = new DiffEditSession(edit.LeftText, edit.RightText, Document);
        _worktreeSession.Changed += OnWorktreeSessionChanged;
        NotifyWorktreeState();
    }

    internal void ReleaseWorktreeSession()
    {
        if (_worktreeSession is not null)
        {
            // Unsubscribes so edits in a discarded session no longer change this view model's save
            // state.
            _worktreeSession.Changed -= OnWorktreeSessionChanged;
            _worktreeSession = null;
        }
        WorktreeSaveStatus = null;
        NotifyWorktreeState();
    }

    /// <summary>
    /// Writes the edited right buffer back over the worktree file. The
    /// encoding/EOL detected at load are preserved via
    /// <see cref="TextFileEncoding.SaveText"/>.
    /// </summary>
    public bool TrySaveWorktree()
    {
        // Returns true when there is nothing to save. False means the write failed; the notice
        // then carries the error.
        if (_worktreeSession is null || _loadContext?.WorktreeEdit is not { } edit)
            return true;
        if (!_worktreeSession.IsDirty)
            return true;

        try
        {
            // The right buffer is joined with "\n" and passed with the encoding and line ending
            // recorded at load time.
            TextFileEncoding.SaveText(
                edit.FullPath,
                _worktreeSession.GetFullText(DiffEditSide.Right, "\n"),
                edit.Encoding,
                edit.Eol);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Notice = _localization.Format("DiffEditorSaveFailed", ex.Message);
            WorktreeSaveStatus = null;
            return false;
        }

        // The session is marked saved only after the write succeeded, so a failed save keeps it
        // dirty.
        _worktreeSession.MarkSaved();
        Notice = null;
        WorktreeSaveStatus = _localization.Get("DiffEditorSaved");
        NotifyWorktreeState();
        WorktreeSaved?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Discards unsaved edits: re-creates the session from the load.</summary>
    public void DiscardWorktreeEdits()
    {
        // The session is rebuilt from the texts of the original load, then rows are rendered
        // again.
        RecreateWorktreeSession();
        Render(Document);
    }

    [RelayCommand(CanExecute = nameof(CanSaveWorktree))]
    private void SaveWorktree()
    {
        TrySaveWorktree();
    }

    /// <summary>
    /// Rebuilds the code-editor binding from the live session (called by the
    /// view when the worktree view is materialized).
    /// </summary>
    internal DiffEditSession? BindWorktreeSessionForView()
    {
        // Expects a live session; BuildSessionForView only calls this while UsesWorktreeSession is
        // true.
        ApplyWorktreePresentation();
        BuildWorktreeHunkHeaders();
        _sessionRows = _worktreeSession!.Rows.ToList();
        _viewLineMapping = null; // session row index == view line in this session
        return _worktreeSession;
    }

    /// <summary>(Re)applies word-level decorations onto the live session's rows.</summary>
    internal void ApplyWorktreePresentation()
    {
        if (_worktreeSession is not { } session)
            return;

        for (var i = 0; i < session.Rows.Count; i++)
        {
            var row = session.Rows[i];
            if (WordLevel)
            {
                // Word spans are recomputed for each session row from the session's current texts,
                // so they follow edits.
                var spans = AlignedDiffLineDiff.Build(session, i, true);
                row.LeftWordSpans = spans.LeftSpans;
                row.RightWordSpans = spans.RightSpans;
            }
            else
            {
                row.LeftWordSpans = ImmutableArray<InlineSpan>.Empty;
                row.RightWordSpans = ImmutableArray<InlineSpan>.Empty;
            }
        }
    }

    /// <summary>
    /// Block selection for the worktree session: the selected lines are
    /// matched back to the hunks of the document's first file.
    /// </summary>
    internal (DiffFile file, IReadOnlyList<DiffHunk> hunks)? GetWorktreeSelectedHunks()
    {
        // Hunks are matched against the first file only, without duplicates; view lines that fall
        // outside every hunk are ignored.
        if (Document?.Files.FirstOrDefault() is not { } file)
            return null;
        if (_blockViewLines.Count == 0 || _blockSide is null)
            return null;

        var hunks = new List<DiffHunk>();
        foreach (var viewLine in _blockViewLines)
        {
            var mapped = MapWorktreeViewLine(viewLine, _blockSide.Value);
            if (mapped is { } m && !hunks.Contains(m.hunk))
                hunks.Add(m.hunk);
        }

        return hunks.Count > 0 ? (file, hunks) : null;
    }

    /// <summary>
    /// Block selection for line-level revert/stage: every selected block
    /// row must map to the same document hunk.
    /// </summary>
    internal (DiffFile file, DiffHunk hunk, HashSet<int> indices)? GetWorktreeSelectedLines()
    {
        if (_blockViewLines.Count == 0 || _blockSide is null)
            return null;

        DiffFile? file = null;
        DiffHunk? hunk = null;
        HashSet<int>? indices = null;
        foreach (var viewLine in _blockViewLines)
        {
            var mapped = MapWorktreeViewLine(viewLine, _blockSide.Value);
            // Rows without a changed-line index, such as context or lines outside any hunk, are
            // skipped rather than rejecting the selection.
            if (mapped is not { } m || m.lineIndex < 0)
                continue;
            file ??= m.file;
            hunk ??= m.hunk;
            if (!ReferenceEquals(m.hunk, hunk))
                return null; // spans multiple hunks → line-level not offered
            (indices ??= new HashSet<int>()).Add(m.lineIndex);
        }

        return file is not null && hunk is not null && indices is { Count: > 0 }
            ? (file, hunk, indices)
            : null;
    }

    /// <summary>Steps through the hunks of the worktree session.</summary>
    internal void NavigateWorktreeHunk(int direction)
    {
        // Uses the same clamped stepping as NavigateTo, but over view lines of the session
        // headers, and it raises the reveal event even when the target does not change.
        if (_hunkHeaders is null || _hunkHeaders.Count == 0)
            return;

        var indices = _hunkHeaders.Select(h => h.codeViewLine).ToList();
        var current = _navigationIndex;
        int targetView;
        if (current < 0)
        {
            targetView = direction > 0 ? indices[0] : indices[^1];
        }
        else if (direction > 0)
        {
            var next = indices.FindIndex(i => i > current);
            targetView = next >= 0 ? indices[next] : indices[^1];
        }
        else
        {
            var prev = indices.FindLastIndex(i => i < current);
            targetView = prev >= 0 ? indices[prev] : indices[0];
        }

        _navigationIndex = targetView;
        RevealFirstDifferenceRequested?.Invoke(this, targetView);
    }

    /// <summary>Recomputes search matches in session-row space.</summary>
    internal void RecomputeWorktreeSearch()
    {
        _searchMatches.Clear();
        _searchMatchIndex = -1;
        SearchCurrentMatch = 0;

        if (_worktreeSession is null)
        {
            SearchMatchCount = 0;
            OnPropertyChanged(nameof(SearchStatusText));
            SearchHighlightsChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        var query = SearchQuery;
        // Spans are reset on every row before scanning, so an empty query clears all highlights.
        for (var i = 0; i < _worktreeSession.Rows.Count; i++)
        {
            var row = _worktreeSession.Rows[i];
            row.LeftSearchSpans = ImmutableArray<InlineSpan>.Empty;
            row.RightSearchSpans = ImmutableArray<InlineSpan>.Empty;

            if (query.Length == 0)
            {
                continue;
            }

            // Both sides are searched; a row counts once if either side has a hit.
            var leftSpans = CollectSearchSpans(_worktreeSession.GetText(DiffEditSide.Left, row), query);
            var rightSpans = CollectSearchSpans(_worktreeSession.GetText(DiffEditSide.Right, row), query);
            row.LeftSearchSpans = leftSpans;
            row.RightSearchSpans = rightSpans;
            if (leftSpans.Length > 0 || rightSpans.Length > 0)
            {
                _searchMatches.Add(i);
            }
        }

        SearchMatchCount = _searchMatches.Count;
        _searchMatchIndex = _searchMatches.Count > 0 ? 0 : -1;
        SearchCurrentMatch = _searchMatches.Count > 0 ? 1 : 0;
        OnPropertyChanged(nameof(SearchStatusText));
        SearchHighlightsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnWorktreeSessionChanged(object? sender, EventArgs e)
    {
        // Any edit clears the saved message and updates the dirty and save state.
        WorktreeSaveStatus = null;
        NotifyWorktreeState();
        SaveWorktreeCommand.NotifyCanExecuteChanged();
    }

    private void NotifyWorktreeState()
    {
        OnPropertyChanged(nameof(UsesWorktreeSession));
        OnPropertyChanged(nameof(RightPaneIsReadOnly));
        OnPropertyChanged(nameof(UnifiedPaneIsReadOnly));
        OnPropertyChanged(nameof(WorktreeReadOnlyReason));
        OnPropertyChanged(nameof(IsWorktreeViewActive));
        OnPropertyChanged(nameof(HasUnsavedWorktreeEdits));
        OnPropertyChanged(nameof(CanSaveWorktree));
        // The save command's CanExecute reads CanSaveWorktree, so it must be refreshed along with
        // these flags.
        SaveWorktreeCommand.NotifyCanExecuteChanged();
    }

    private void BuildWorktreeHunkHeaders()
    {
        _hunkHeaders = new List<(int, string)>();
        var file = Document?.Files.FirstOrDefault();
        if (file is null || _worktreeSession is null)
            return;

        foreach (var hunk in file.Hunks)
        {
            for (var i = 0; i < _worktreeSession.Rows.Count; i++)
            {
                var row = _worktreeSession.Rows[i];
                // Session indexes are 0-based and hunk line numbers 1-based, so 1 is added; -1
                // means that side has no line.
                var newLine = row.RightIndex is { } ri ? ri + 1 : -1;
                var oldLine = row.LeftIndex is { } li ? li + 1 : -1;
                if ((newLine >= hunk.NewStart && newLine < hunk.NewStart + Math.Max(hunk.NewCount, 1)) ||
                    (oldLine >= hunk.OldStart && oldLine < hunk.OldStart + Math.Max(hunk.OldCount, 1)))
                {
                    // Only the first session row inside each hunk's range gets that hunk's header.
                    _hunkHeaders.Add((i, hunk.Header));
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Maps a worktree view row to its document file/hunk and the in-hunk
    /// line index (-1 when the row is not a changed line of that hunk).
    /// </summary>
    private (DiffFile file, DiffHunk hunk, int lineIndex)? MapWorktreeViewLine(int viewLine, DiffEditSide side)
    {
        var file = Document?.Files.FirstOrDefault();
        if (file is null || _worktreeSession is null ||
            viewLine < 0 || viewLine >= _worktreeSession.Rows.Count)
            return null;

        var row = _worktreeSession.Rows[viewLine];
        // The unified pane shows a removed line as a ghost row with no right side; it maps
        // through the left, so a block over a changed line can revert it whole.
        if (side == DiffEditSide.Right && row.RightIndex is null && !SideBySide)
            side = DiffEditSide.Left;
        // Converts the row's index on the chosen side to a 1-based line number. A row with no line
        // on that side maps to nothing.
        int sideLine;
        if (side == DiffEditSide.Right)
        {
            if (row.RightIndex is not { } ri)
                return null;
            sideLine = ri + 1;
        }
        else
        {
            if (row.LeftIndex is not { } li)
                return null;
            sideLine = li + 1;
        }

        foreach (var hunk in file.Hunks)
        {
            // The first hunk whose range contains the line is used, with the same Math.Max(count,
            // 1) rule as the header builder.
            var inRange = side == DiffEditSide.Right
                ? sideLine >= hunk.NewStart && sideLine < hunk.NewStart + Math.Max(hunk.NewCount, 1)
                : sideLine >= hunk.OldStart && sideLine < hunk.OldStart + Math.Max(hunk.OldCount, 1);
            if (!inRange)
                continue;

            var lineIndex = -1;
            for (var i = 0; i < hunk.Lines.Length; i++)
            {
                var line = hunk.Lines[i];
                if (side == DiffEditSide.Right && line.Kind == DiffLineKind.Added &&
                    line.NewLineNumber == sideLine)
                {
                    lineIndex = i;
                    break;
                }
                if (side == DiffEditSide.Left && line.Kind == DiffLineKind.Removed &&
                    line.OldLineNumber == sideLine)
                {
                    lineIndex = i;
                    break;
                }
            }

            return (file, hunk, lineIndex);
        }

        return null;
    }

    private static ImmutableArray<InlineSpan> CollectSearchSpans(string? text, string query)
    {
        if (string.IsNullOrEmpty(text) || query.Length == 0)
            return ImmutableArray<InlineSpan>.Empty;
        var spans = new List<InlineSpan>();
        var start = 0;
        // Same case-insensitive, non-overlapping scan as the unified search, producing spans for a
        // single text.
        while (start <= text.Length - query.Length)
        {
            var index = text.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                break;
            spans.Add(new InlineSpan(index, query.Length, InlineSpanKind.Search));
            start = index + Math.Max(1, query.Length);
        }
        return ImmutableCollectionsMarshal.AsImmutableArray(spans.ToArray());
    }
}
