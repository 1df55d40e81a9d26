/*
 * Serves as the view model for a two-pane diff editor over a DiffEditSession. It turns the
 * session's aligned rows into Rows, the render rows the panes bind to, and rebuilds them whenever
 * the session raises Changed or a view option changes (whitespace policy, read-only flags, inline
 * view, word-level diff). An AlignedSelection over the same session holds the caret and the block
 * selection; its Changed event re-flags selected rows, refreshes the caret preview and
 * re-evaluates which commands can run. When inline view is on, a second session derived from the
 * first carries its own selection and a map from display lines back to source rows. Save writes
 * each writable side through TextFileEncoding with the chosen encoding and line ending, then
 * resets the baseline that HasUnsavedEdits compares against.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.SyntaxHighlighting;
using MultiGitGui.Core.Text;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.DiffTool.Editor;

public sealed partial class DiffEditorViewModel : ObservableObject
{
    /// <summary>
    /// The session being shown. SetSession swaps it and moves the Changed subscription, so only the
    /// current session triggers rebuilds.
    /// </summary>
    private DiffEditSession _session;
    /// <summary>
    /// Index order matches SelectedEolIndex: 0 is LF ("\n") and 1 is CRLF ("\r\n"), as SelectedEol
    /// maps them.
    /// </summary>
    public IReadOnlyList<string> EolOptions { get; } = new[] { "LF", "CRLF" };
    /// <summary>
    /// Returns the file path for a side, or null. A null path on a writable side makes CanSave
    /// false and makes Save skip that side.
    /// </summary>
    private readonly Func<DiffEditSide, string?> _pathForSide;
    /// <summary>
    /// Runs after a successful Save, and after MarkResolved reports success.
    /// </summary>
    private readonly Action? _afterSave;
    private readonly Action? _reload;
    /// <summary>
    /// Async resolve callback; when it is null, CanMarkResolved is false and MarkResolvedAsync
    /// returns at once.
    /// </summary>
    private readonly Func<Task<bool>>? _markResolved;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// While true, render rows are built without word-level spans.
    /// StartDeferredWordLevelComputation clears it and computes the spans in the background. Any
    /// session change or SetSession also clears it, and from then on spans are computed live in
    /// each row's constructor.
    /// </summary>
    private bool _mountingWithDeferredWordLevel;

    /// <summary>
    /// Compared against _persistedEolIndex: a new line-ending choice alone counts as an unsaved
    /// edit.
    /// </summary>
    [ObservableProperty]
    private int _selectedEolIndex;

    public ObservableCollection<DiffEditorRowViewModel> Rows { get; } = new();

    [ObservableProperty]
    private bool _showWhitespace;

    [ObservableProperty]
    private bool _wordWrap;

    [ObservableProperty]
    private bool _showLineDiffBar;

    [ObservableProperty]
    private bool _showEolMarks;

    [ObservableProperty]
    private bool _wordLevelDiff = true;

    partial void OnSelectedEolIndexChanged(int value)
    {
        // A changed line ending can make the file dirty on its own, so the Save state is
        // re-evaluated.
        NotifyUnsavedEditsChanged();
    }

    partial void OnShowWhitespaceChanged(bool value)
    {
        // The whitespace display flag is passed into each row view model's constructor, so rows
        // must be rebuilt. The inline session is rebuilt after that because it reads ShownKind,
        // which RebuildRows fills.
        RebuildRows();
        if (InlineView)
            RebuildInlineDisplaySession();
    }

    partial void OnWordWrapChanged(bool value)
    {
        // Wrapped lines need no horizontal scrolling, so the offset returns to 0.
        if (value)
            HScrollOffset = 0;
    }

    [ObservableProperty]
    private double _hScrollOffset;

    [ObservableProperty]
    private double _vScrollOffset;

    [ObservableProperty]
    private int _maxLineColumns;

    [ObservableProperty]
    private string? _leftTitle;

    partial void OnLeftTitleChanged(string? value)
    {
        OnPropertyChanged(nameof(InlineTitle));
    }

    [ObservableProperty]
    private string? _rightTitle;

    partial void OnRightTitleChanged(string? value)
    {
        OnPropertyChanged(nameof(InlineTitle));
    }

    [ObservableProperty]
    private string? _leftEncodingLabel;

    [ObservableProperty]
    private bool _leftReadOnly;

    partial void OnLeftReadOnlyChanged(bool value)
    {
        // Read-only flags are baked into each row view model, and many CanExecute checks go
        // through CanWriteSide, so rows, pane flags and both command groups are refreshed.
        RebuildRows();
        NotifyPaneReadOnly();
        NotifyBlockCommands();
        NotifyContextMenuCommands();
    }

    [ObservableProperty]
    private bool _rightReadOnly;

    partial void OnRightReadOnlyChanged(bool value)
    {
        RebuildRows();
        NotifyPaneReadOnly();
        NotifyBlockCommands();
        NotifyContextMenuCommands();
    }

    [ObservableProperty]
    private string? _notice;

    [ObservableProperty]
    private string? _saveStatus;

    [ObservableProperty]
    private bool _isSearchOpen;
    [ObservableProperty]
    private WhitespaceComparePolicy _whitespaceComparePolicy;

    partial void OnWhitespaceComparePolicyChanged(WhitespaceComparePolicy value)
    {
        // These three flags drive radio-style menu items, so all three are refreshed on every
        // change.
        OnPropertyChanged(nameof(IsWhitespaceCompareAll));
        OnPropertyChanged(nameof(IsWhitespaceIgnoreChanges));
        OnPropertyChanged(nameof(IsWhitespaceIgnoreAll));
        // The policy decides whether whitespace-only changes count as context, which changes row
        // kinds. Rows are rebuilt first, since the inline rebuild reads the kinds that RebuildRows
        // records.
        RebuildRows();
        if (InlineView)
            RebuildInlineDisplaySession();
    }

    partial void OnWordLevelDiffChanged(bool value)
    {
        // Word spans are computed (or left empty) when row view models are built, so toggling
        // requires a rebuild.
        RebuildRows();
    }
    [ObservableProperty]
    private bool _isViewBarVisible = true;
    [ObservableProperty]
    private bool _isHelpOpen;
    [ObservableProperty]
    private CommandStripDensity _commandStripDensity;
    [ObservableProperty]
    private bool _usesDiffToolMenuBar;
    [ObservableProperty]
    private bool _inlineView;
    /// <summary>
    /// A derived session: it holds one line per inline display row and is built from _session
    /// whenever inline view is on. It is null otherwise.
    /// </summary>
    private DiffEditSession? _inlineDisplaySession;
    private AlignedSelection? _inlineSelection;
    /// <summary>
    /// For each inline display line, the index of the source session row it came from. A Modified
    /// row contributes two consecutive entries.
    /// </summary>
    private List<int> _inlineSourceViewLines = new();
    /// <summary>
    /// Holds the session index of the first row of each collapsed difference block. Keys survive
    /// rebuilds; RebuildRows ignores keys that no longer start a block of more than one row.
    /// </summary>
    private readonly HashSet<int> _collapsedBlocks = new();
    [ObservableProperty]
    private int _inlineMaxLineColumns;
    [ObservableProperty]
    private int _selectedEncodingIndex;

    partial void OnCommandStripDensityChanged(CommandStripDensity value)
    {
        OnPropertyChanged(nameof(ShowToolbarLabels));
        OnPropertyChanged(nameof(IsCommandStripVisible));
        OnPropertyChanged(nameof(CommandStripDensityLabel));
    }

    partial void OnUsesDiffToolMenuBarChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowHostedStripChrome));
        OnPropertyChanged(nameof(ShowViewGroup));
    }

    partial void OnInlineViewChanged(bool value)
    {
        if (value)
        {
            // Builds the derived inline session and its selection.
            RebuildInlineDisplaySession();
        }
        else
        {
            // Unsubscribes before the reference is dropped, so the discarded selection can no
            // longer refresh the copy and cut commands.
            DetachInlineSelection(_inlineSelection);
            _inlineDisplaySession = null;
            _inlineSelection = null;
            _inlineSourceViewLines.Clear();
            OnPropertyChanged(nameof(InlineDisplaySession));
            OnPropertyChanged(nameof(InlineSelection));
            OnPropertyChanged(nameof(EffectiveMaxLineColumns));
        }

        // Rows are rebuilt in both directions, because InlineView decides whether a Modified row
        // renders once or twice and which side each render row is tagged with.
        RebuildRows();
        NotifyPaneReadOnly();
        OnPropertyChanged(nameof(InlineTitle));
    }
    /// <summary>
    /// The encoding and line-ending indices last saved or loaded. They are captured at
    /// construction, in SetSession and after a successful save.
    /// </summary>
    private int _persistedEncodingIndex;
    private int _persistedEolIndex;

    /// <summary>
    /// Indices here are cast to and from TextFileEncoding.EditorEncoding, so the order must follow
    /// that enum.
    /// </summary>
    public IReadOnlyList<string> EncodingOptions { get; } = new[]
    {
        "UTF-8", "UTF-8 BOM", "UTF-16 LE", "UTF-16 BE", "ASCII",
    };

    partial void OnSelectedEncodingIndexChanged(int value)
    {
        // A changed encoding alone counts as an unsaved edit.
        NotifyUnsavedEditsChanged();
    }

    // MARK: Search

    private Avalonia.Threading.DispatcherTimer? _searchDebounceTimer;
    /// <summary>
    /// True while a query change is waiting on the debounce timer. SearchNext and SearchPrevious
    /// flush it first, so they never step through results for an older query.
    /// </summary>
    private bool _pendingSearchDirty;

    /// <summary>Quiet period after the last keystroke before search runs (debounced). Zero or less searches immediately.</summary>
    internal TimeSpan SearchDebounceDelay { get; set; } = TimeSpan.FromMilliseconds(120);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchStatusText))]
    private string _searchQuery = string.Empty;

    partial void OnSearchQueryChanged(string value)
    {
        // An empty query, or a zero delay, searches at once; an empty query also clears the
        // selection straight away.
        if (value.Length == 0 || SearchDebounceDelay <= TimeSpan.Zero)
        {
            _searchDebounceTimer?.Stop();
            _pendingSearchDirty = false;
            RecomputeSearch(selectFirst: true);
            return;
        }

        _pendingSearchDirty = true;
        if (_searchDebounceTimer is null)
        {
            // The timer is created lazily and then reused. Its Tick handler stops it, so it fires
            // once per burst of typing.
            _searchDebounceTimer = new Avalonia.Threading.DispatcherTimer { Interval = SearchDebounceDelay };
            _searchDebounceTimer.Tick += (_, _) =>
            {
                _searchDebounceTimer?.Stop();
                _pendingSearchDirty = false;
                RecomputeSearch(selectFirst: true);
            };
        }
        else
        {
            // Picks up any change to SearchDebounceDelay since the timer was created.
            _searchDebounceTimer.Interval = SearchDebounceDelay;
        }

        // Restarting the timer resets the quiet period. With a 120 ms delay, typing three
        // characters less than 120 ms apart runs one search, 120 ms after the last one.
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    [ObservableProperty]
    private string _replaceText = string.Empty;

    [ObservableProperty]
    private int _caretColumn = 1;

    [ObservableProperty]
    private bool _isGoToLineOpen;

    [ObservableProperty]
    private string _goToLineText = string.Empty;

    [ObservableProperty]
    private string? _caretLinePreview;

    /// <summary>
    /// The session row index that navigation and search step from; -1 means there is none. It is
    /// updated whenever the selection changes.
    /// </summary>
    private int _selectionAnchor = -1;
    /// <summary>
    /// The render row index of the current search match, used by ReplaceNext; -1 means no match is
    /// current.
    /// </summary>
    private int _currentMatchIndex = -1;

    [ObservableProperty]
    private double _leftGutterWidth = 52;

    [ObservableProperty]
    private double _rightGutterWidth = 52;

    private static double GutterWidthFor(int lineCount)
    {
        return AlignedDiffHitTest.GutterWidthFor(lineCount, 8);
    }

    private string BuildLeftEncodingLabel(TextFileEncoding.EditorEncoding encoding, string eol)
    {
        // The enum value is clamped into the list, so an out-of-range value shows the last entry,
        // "ASCII". Any line ending other than "\r\n" is labelled LF.
        var enc = EncodingOptions[Math.Clamp((int)encoding, 0, EncodingOptions.Count - 1)];
        var eolLabel = eol == "\r\n" ? "CRLF" : "LF";
        return enc + " · " + eolLabel;
    }

    public DiffEditorViewModel(
        DiffEditSession session,
        ILocalizationService localization,
        SyntaxLanguage language,
        Func<DiffEditSide, string?> pathForSide,
        Action? afterSave = null,
        Action? reload = null,
        Func<Task<bool>>? markResolved = null,
        TextFileEncoding.EditorEncoding? initialEncoding = null,
        string? initialEol = null,
        bool deferWordLevelOnMount = false)
    {
        _session = session;
        _localization = localization;
        _pathForSide = pathForSide;
        _afterSave = afterSave;
        _reload = reload;
        _markResolved = markResolved;
        _mountingWithDeferredWordLevel = deferWordLevelOnMount;
        // The session must be subscribed before the selection is built and the rows are rebuilt,
        // because row construction reads both.
        _session.Changed += OnSessionChanged;
        // Selection is created before RebuildRows, because AddRenderRow and ApplySelection read
        // it.
        Selection = new AlignedSelection(_session);
        Selection.Changed += OnAlignedSelectionChanged;

        // Initial encoding and line ending are applied before CapturePersistedEncoding runs at the
        // end, so they become the baseline rather than unsaved edits.
        if (initialEncoding is { } enc)
            SelectedEncodingIndex = (int)enc;
        if (initialEol is not null)
            SelectedEolIndex = initialEol == "\r\n" ? 1 : 0;
        // The label is set only when an encoding or line ending was given; otherwise it stays null
        // until SetSession.
        if (initialEncoding is not null || initialEol is not null)
            LeftEncodingLabel = BuildLeftEncodingLabel(initialEncoding ?? SelectedEncoding, initialEol ?? SelectedEol);

        RebuildRows();
        // Writes through Clipboard when one is assigned; otherwise the task completes without
        // copying anything.
        CopyPaneText = CopyPaneTextAsync;
        CapturePersistedEncoding();
    }

    public void SetSession(
        DiffEditSession session,
        SyntaxLanguage? language = null,
        TextFileEncoding.EditorEncoding? encoding = null,
        string? eol = null)
    {
        // Re-mounting the same session with no overrides changes nothing, so the selection, rows
        // and baseline are left as they are.
        if (ReferenceEquals(_session, session) && language is null && encoding is null && eol is null)
            return;

        // A swapped-in session gets word spans computed live; only the first mount can defer them.
        _mountingWithDeferredWordLevel = false;

        // Moves the Changed subscription so the old session can no longer rebuild these rows.
        _session.Changed -= OnSessionChanged;
        _session = session;
        _session.Changed += OnSessionChanged;

        if (encoding is { } enc)
            SelectedEncodingIndex = (int)enc;
        if (eol is not null)
            SelectedEolIndex = eol == "\r\n" ? 1 : 0;
        // Unlike the constructor, the label is always rebuilt here, falling back to the current
        // selections.
        LeftEncodingLabel = BuildLeftEncodingLabel(encoding ?? SelectedEncoding, eol ?? SelectedEol);

        // The old selection points into the old session, so a fresh one is built. ReplaceSelection
        // also runs the change handler, which re-flags rows and updates the caret.
        ReplaceSelection(new AlignedSelection(_session));
        UpdateGutterWidths();

        Rows.Clear();
        RebuildRows();
        OnPropertyChanged(nameof(Session));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(HasUnsavedEdits));
        // Captured after the new encoding and line ending are applied, so the freshly loaded file
        // starts with no unsaved edits.
        CapturePersistedEncoding();
        OnPropertyChanged(nameof(DiffStatText));
        if (InlineView)
            RebuildInlineDisplaySession();
    }

    public string SelectedEol => SelectedEolIndex == 1 ? "\r\n" : "\n";

    public DiffEditSession Session => _session;
    public ILocalizationService Localization => _localization;
    public AlignedSelection Selection { get; private set; } = null!;

    /// <summary>
    /// Pane focus follows the selection's side; with no side, neither pane is focused.
    /// </summary>
    public bool LeftPaneFocused => Selection.Side == DiffEditSide.Left;
    public bool RightPaneFocused => Selection.Side == DiffEditSide.Right;

    public bool LeftPaneIsReadOnly => LeftReadOnly;
    public bool RightPaneIsReadOnly => RightReadOnly;

    public IDiffClipboard? Clipboard { get; set; }
    public Func<string, Task> CopyPaneText { get; }

    private Task CopyPaneTextAsync(string text) =>
        Clipboard is { } clipboard ? clipboard.SetTextAsync(text) : Task.CompletedTask;
    public bool IsWhitespaceCompareAll => WhitespaceComparePolicy == WhitespaceComparePolicy.CompareAll;
    public bool IsWhitespaceIgnoreChanges => WhitespaceComparePolicy == WhitespaceComparePolicy.IgnoreChanges;
    public bool IsWhitespaceIgnoreAll => WhitespaceComparePolicy == WhitespaceComparePolicy.IgnoreAll;
    public bool ShowToolbarLabels => CommandStripDensity == CommandStripDensity.Expanded;
    public bool IsCommandStripVisible => CommandStripDensity != CommandStripDensity.Hidden;

    /// <summary>
    /// Any unrecognised density shows the Expanded label.
    /// </summary>
    public string CommandStripDensityLabel => _localization.Get(CommandStripDensity switch
    {
        CommandStripDensity.Expanded => "DiffToolCommandStripExpanded",
        CommandStripDensity.IconOnly => "DiffToolCommandStripIconOnly",
        CommandStripDensity.Hidden => "DiffToolCommandStripHidden",
        _ => "DiffToolCommandStripExpanded",
    });

    [RelayCommand]
    private void CycleCommandStripDensity()
    {
        // Cycles Expanded → IconOnly → Hidden → Expanded; any other value also goes to Expanded.
        CommandStripDensity = CommandStripDensity switch
        {
            CommandStripDensity.Expanded => CommandStripDensity.IconOnly,
            CommandStripDensity.IconOnly => CommandStripDensity.Hidden,
            _ => CommandStripDensity.Expanded,
        };
    }

    public bool ShowHostedStripChrome => !UsesDiffToolMenuBar;
    public bool ShowViewGroup => HasViewBar || !UsesDiffToolMenuBar;

    public DiffEditSession? InlineDisplaySession => _inlineDisplaySession;
    public AlignedSelection? InlineSelection => _inlineSelection;

    public string InlineTitle
    {
        get
        {
            // Both titles are joined whenever either one is non-empty: a left title "a" alone
            // gives "a → ". The result is empty only when both titles are empty.
            if (!string.IsNullOrEmpty(LeftTitle) || !string.IsNullOrEmpty(RightTitle))
                return LeftTitle + " → " + RightTitle;
            return string.Empty;
        }
    }

    /// <summary>
    /// Inline view measures its single column of display lines; side-by-side view measures both
    /// texts of every render row.
    /// </summary>
    public int EffectiveMaxLineColumns => InlineView ? InlineMaxLineColumns : MaxLineColumns;

    public bool TryMapInlineViewLine(int displayLine, out int sourceViewLine)
    {
        if (displayLine < 0 || displayLine >= _inlineSourceViewLines.Count)
        {
            sourceViewLine = 0;
            return false;
        }

        sourceViewLine = _inlineSourceViewLines[displayLine];
        return true;
    }

    /// <summary>
    /// A linear scan that returns the first display line for the source row. For a Modified row,
    /// that is its Removed (left-text) line.
    /// </summary>
    public bool TryGetInlineDisplayLineForSource(int sourceViewLine, out int displayLine)
    {
        for (var i = 0; i < _inlineSourceViewLines.Count; i++)
        {
            if (_inlineSourceViewLines[i] == sourceViewLine)
            {
                displayLine = i;
                return true;
            }
        }

        displayLine = 0;
        return false;
    }

    /// <summary>
    /// Flattens the session into one column of lines. A Modified row becomes a Removed line with
    /// the left text followed by an Added line with the right text. For example, rows [Context,
    /// Modified, Added] give four display lines mapped to [0, 1, 1, 2].
    /// </summary>
    private void RebuildInlineDisplaySession()
    {
        var lines = new List<string>();
        var kinds = new List<DiffEditRowKind>();
        _inlineSourceViewLines = new List<int>();
        for (var i = 0; i < _session.Rows.Count; i++)
        {
            var row = _session.Rows[i];
            // Uses the kind the side-by-side rows were tinted with, so under an ignoring
            // whitespace policy a whitespace-only change shows as one context line. This relies on
            // RebuildRows having run first.
            switch (ShownKind(row))
            {
                case DiffEditRowKind.Modified:
                    lines.Add(_session.GetText(DiffEditSide.Left, row) ?? string.Empty);
                    kinds.Add(DiffEditRowKind.Removed);
                    _inlineSourceViewLines.Add(i);
                    lines.Add(_session.GetText(DiffEditSide.Right, row) ?? string.Empty);
                    kinds.Add(DiffEditRowKind.Added);
                    _inlineSourceViewLines.Add(i);
                    break;
                case DiffEditRowKind.Removed:
                    lines.Add(_session.GetText(DiffEditSide.Left, row) ?? string.Empty);
                    kinds.Add(DiffEditRowKind.Removed);
                    _inlineSourceViewLines.Add(i);
                    break;
                case DiffEditRowKind.Added:
                    lines.Add(_session.GetText(DiffEditSide.Right, row) ?? string.Empty);
                    kinds.Add(DiffEditRowKind.Added);
                    _inlineSourceViewLines.Add(i);
                    break;
                default:
                    // Context lines take the left text, then the right text, then an empty string.
                    var context = _session.GetText(DiffEditSide.Left, row)
                        ?? _session.GetText(DiffEditSide.Right, row)
                        ?? string.Empty;
                    lines.Add(context);
                    kinds.Add(DiffEditRowKind.Context);
                    _inlineSourceViewLines.Add(i);
                    break;
            }
        }

        _inlineDisplaySession = DiffEditSession.CreateFromMirrorRows(lines, kinds);
        // The old inline selection is detached before the new one is attached, so only the current
        // one notifies the copy and cut commands.
        DetachInlineSelection(_inlineSelection);
        _inlineSelection = new AlignedSelection(_inlineDisplaySession);
        AttachInlineSelection(_inlineSelection);

        // The widest display line, counted with DisplayColumns, sizes horizontal scrolling in
        // inline view.
        var maxCols = 0;
        foreach (var line in lines)
            maxCols = Math.Max(maxCols, DisplayColumns.Count(line.AsSpan()));
        InlineMaxLineColumns = maxCols;
        OnPropertyChanged(nameof(InlineDisplaySession));
        OnPropertyChanged(nameof(InlineSelection));
        OnPropertyChanged(nameof(EffectiveMaxLineColumns));
    }

    /// <summary>
    /// Unsaved if the text is dirty or the encoding or line ending differs from the saved baseline.
    /// </summary>
    public bool HasUnsavedEdits =>
        _session.IsDirty ||
        SelectedEncodingIndex != _persistedEncodingIndex ||
        SelectedEolIndex != _persistedEolIndex;

    private void CapturePersistedEncoding()
    {
        _persistedEncodingIndex = SelectedEncodingIndex;
        _persistedEolIndex = SelectedEolIndex;
    }

    private void NotifyUnsavedEditsChanged()
    {
        OnPropertyChanged(nameof(HasUnsavedEdits));
        OnPropertyChanged(nameof(CanSave));
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Clamps the index, so an out-of-range selection saves with the nearest listed encoding.
    /// </summary>
    private TextFileEncoding.EditorEncoding SelectedEncoding =>
        (TextFileEncoding.EditorEncoding)Math.Clamp(SelectedEncodingIndex, 0, EncodingOptions.Count - 1);

    public void RefreshEncodingLabels()
    {
        // Only raises a change notification so bindings re-read the list; the list itself is
        // fixed.
        OnPropertyChanged(nameof(EncodingOptions));
    }

    public bool HasViewBar { get; set; }

    public string CaretColumnLabel => _localization.Format("DiffEditorColumn", CaretColumn);

    public void UpdateCaret(DiffEditorRowViewModel? row, int column)
    {
        // Column arrives zero-based and is shown one-based; negative columns show as 1.
        CaretColumn = Math.Max(1, column + 1);
        OnPropertyChanged(nameof(CaretColumnLabel));
        CaretLinePreview = BuildLinePreview(row);
    }

    /// <summary>
    /// Shows the focused side's text of the given render row, then that of the next render row,
    /// each trimmed at the end. If the next text is empty, or the row is last or not in Rows, only
    /// the current text is returned.
    /// </summary>
    private string? BuildLinePreview(DiffEditorRowViewModel? row)
    {
        if (row is null) return null;
        var current = TextForPreview(row).TrimEnd();
        var index = Rows.IndexOf(row);
        if (index < 0 || index + 1 >= Rows.Count)
            return current;
        var next = TextForPreview(Rows[index + 1]).TrimEnd();
        return next.Length == 0 ? current : current + " \n " + next;
    }

    private string TextForPreview(DiffEditorRowViewModel row)
    {
        // The right text is used when the right pane holds the selection; otherwise the left text,
        // including when no side is set.
        return Selection.Side == DiffEditSide.Right ? row.RightText : row.LeftText;
    }

    /// <summary>
    /// The tab width shown is fixed at 4.
    /// </summary>
    public string TabWidthLabel => _localization.Format("DiffEditorStatusTab", 4);

    /// <summary>
    /// Counts each session row once, even when inline view renders it twice. A Modified row adds
    /// one to both counts, so Added, Modified and Removed give 2 added and 2 deleted. Rows hidden
    /// inside collapsed blocks are not in Rows and are not counted.
    /// </summary>
    public string DiffStatText
    {
        get
        {
            var added = 0;
            var deleted = 0;
            var seenBlocks = new HashSet<int>();
            foreach (var row in Rows)
            {
                if (!seenBlocks.Add(row.SessionIndex)) continue;
                switch (row.Kind)
                {
                    case DiffEditRowKind.Added: added++; break;
                    case DiffEditRowKind.Removed: deleted++; break;
                    case DiffEditRowKind.Modified: added++; deleted++; break;
                }
            }
            return _localization.Format("DiffEditorDiffStat", added, deleted);
        }
    }

    public int SearchCurrentMatch { get; private set; }
    public int SearchMatchCount { get; private set; }

    /// <summary>
    /// Null when there is no query. "No matches" appears only once a query exists; otherwise the
    /// text reads as current match of match count.
    /// </summary>
    public string? SearchStatusText => SearchMatchCount == 0
        ? (SearchQuery.Length > 0 ? _localization.Get("DiffEditorNoMatches") : null)
        : _localization.Format("DiffEditorFindStatus", SearchCurrentMatch, SearchMatchCount);

    /// <summary>
    /// Search hits are revealed with render row, side and column; GoToLine and block collapse send
    /// only the render row.
    /// </summary>
    public event Action<DiffEditorRevealRequest>? ScrollRequested;

    /// <summary>
    /// Used by diff, conflict and inline-diff navigation; it carries the render row index to
    /// reveal.
    /// </summary>
    public event Action<int>? NavigateRevealRequested;

    public readonly record struct DiffEditorRevealRequest(int RenderRow, DiffEditSide? Side, int? Column);

    // MARK: Selection

    public bool HasSelection => Selection.HasBlock || Selection.HasTextSpan;

    /// <summary>
    /// Counts only block selections; a text span on its own reports 0.
    /// </summary>
    public int SelectedCount =>
        Selection.HasBlock ? Selection.GetBlockViewLines().Count : 0;

    public string SelectionSummary =>
        SelectedCount > 0 ? _localization.Format("DiffEditorSelectedCount", SelectedCount) : string.Empty;

    /// <summary>
    /// A range click on the pane that already holds the selection extends the block from its
    /// anchor. Any other click selects that single row on the default side. Either way, the anchor
    /// becomes the clicked row.
    /// </summary>
    public void SelectRow(DiffEditorRowViewModel row, bool toggle, bool range)
    {
        var session = row.SessionIndex;
        var side = DefaultSelectionSide();
        if (range && Selection.Side == side)
        {
            // Pair model has no row/range toggle; extend block from anchor.
            Selection.PressGutter(side, session, shift: true);
        }
        else
        {
            Selection.SetBlock(side, session, session);
        }

        _selectionAnchor = session;
    }

    public void SelectRange(int lo, int hi)
    {
        // lo and hi are render row indices, clamped into Rows. With 10 rows, (-3, 12) becomes
        // 0..9, and an empty Rows makes lo greater than hi, so nothing is selected.
        lo = Math.Max(0, lo);
        hi = Math.Min(Rows.Count - 1, hi);
        if (lo > hi) return;
        // Render indices are converted to session indices and ordered, so the block runs from the
        // lower session row to the higher.
        var start = Math.Min(Rows[lo].SessionIndex, Rows[hi].SessionIndex);
        var endInclusive = Math.Max(Rows[lo].SessionIndex, Rows[hi].SessionIndex);
        var side = DefaultSelectionSide();
        Selection.SetBlock(side, start, endInclusive);
        _selectionAnchor = start;
    }

    public void SelectAllRows()
    {
        // An empty session has nothing to select, and Count - 1 would be negative.
        if (_session.Rows.Count == 0) return;
        var side = DefaultSelectionSide();
        Selection.SetBlock(side, 0, _session.Rows.Count - 1);
        _selectionAnchor = 0;
    }

    [RelayCommand]
    private void ClearSelection()
    {
        Selection.Clear();
    }

    private DiffEditSide DefaultSelectionSide()
    {
        // Selections land on the right pane unless it is read-only.
        return !RightReadOnly ? DiffEditSide.Right : DiffEditSide.Left;
    }

    private void ReplaceSelection(AlignedSelection next)
    {
        // The handler moves to the new selection before it is invoked by hand, so rows and caret
        // reflect the new selection even though it never raised Changed.
        Selection.Changed -= OnAlignedSelectionChanged;
        Selection = next;
        Selection.Changed += OnAlignedSelectionChanged;
        OnPropertyChanged(nameof(Selection));
        OnAlignedSelectionChanged(Selection, EventArgs.Empty);
    }

    private void OnAlignedSelectionChanged(object? sender, EventArgs e)
    {
        // The anchor follows the block start, or the caret line when only a caret or text span
        // exists. With no side, the anchor is kept.
        if (Selection.HasBlock)
            _selectionAnchor = Selection.BlockStart!.Value;
        else if (Selection.Side is { })
            _selectionAnchor = Selection.Caret.ViewLine;
        ApplySelection();
        UpdateCaretFromSelection();
        OnPropertyChanged(nameof(LeftPaneFocused));
        OnPropertyChanged(nameof(RightPaneFocused));
    }

    private void UpdateCaretFromSelection()
    {
        if (Selection.Side is null)
        {
            UpdateCaret(null, 0);
            return;
        }

        var row = RowForSession(Selection.Caret.ViewLine);
        UpdateCaret(row, Selection.Caret.Column);
    }

    private DiffEditorRowViewModel? RowForSession(int sessionIndex)
    {
        foreach (var row in Rows)
            if (row.SessionIndex == sessionIndex)
                return row;
        return null;
    }

    private void ApplySelection()
    {
        // Only block selections highlight rows; a text span leaves every row unselected.
        var selectedSessions = Selection.HasBlock
            ? new HashSet<int>(Selection.GetBlockViewLines())
            : new HashSet<int>();

        foreach (var row in Rows)
            row.IsSelected = selectedSessions.Contains(row.SessionIndex);

        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionSummary));
        NotifyBlockCommands();
        NotifyContextMenuCommands();
    }

    /// <summary>
    /// Returns a half-open range of session rows. A block from 3 to 5 gives (3, 6), which is 3
    /// rows. A caret alone gives its one line, and no selection at all gives null.
    /// </summary>
    private (int Start, int EndExclusive)? SelectionSpan()
    {
        if (Selection.HasBlock)
            return (Selection.BlockStart!.Value, Selection.BlockEnd!.Value + 1);
        if (Selection.Side is { })
        {
            var line = Selection.Caret.ViewLine;
            return (line, line + 1);
        }

        return null;
    }

    /// <summary>
    /// Both copy directions need a selection, plus a writable target pane.
    /// </summary>
    private bool CanCopySelectionToRight => HasSelection && !RightReadOnly;
    private bool CanCopySelectionToLeft => HasSelection && !LeftReadOnly;

    /// <summary>
    /// Copying "to right" means copying from the left side.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopySelectionToRight))]
    private void CopySelectionToRight() => CopySelectionTo(DiffEditSide.Left);

    [RelayCommand(CanExecute = nameof(CanCopySelectionToLeft))]
    private void CopySelectionToLeft() => CopySelectionTo(DiffEditSide.Right);

    [RelayCommand(CanExecute = nameof(CanCopySelectionToRight))]
    private void CopyTextSelectionToRight() => CopyTextSelectionTo(DiffEditSide.Left);

    [RelayCommand(CanExecute = nameof(CanCopySelectionToLeft))]
    private void CopyTextSelectionToLeft() => CopyTextSelectionTo(DiffEditSide.Right);

    private void CopySelectionTo(DiffEditSide from)
    {
        if (IsTargetReadOnly(from)) return;
        var span = SelectionSpan();
        if (span is null) return;
        var (start, end) = span.Value;
        // Copies the rows of the span, whole, from the source side.
        _session.CopyBlock(from, start, end - start);
    }

    private bool IsTargetReadOnly(DiffEditSide from) =>
        from == DiffEditSide.Left ? RightReadOnly : LeftReadOnly;

    private void CopyTextSelectionTo(DiffEditSide from)
    {
        if (IsTargetReadOnly(from)) return;
        var span = SelectionSpan();
        if (span is null) return;
        var (start, end) = span.Value;
        // Copies the span's text rather than whole rows.
        _session.CopyTextBlock(from, start, end - start);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelection))]
    private void DeleteSelection()
    {
        // A text span on a writable pane deletes characters, through a forward delete on the
        // editor. Otherwise whole session rows are removed, which needs both sides writable.
        if (Selection.HasTextSpan && Selection.Side is { } paneSide && CanWriteSide(paneSide))
        {
            var editor = new AlignedEditor(_session, Selection);
            editor.DeleteForward();
            return;
        }

        if (LeftReadOnly || RightReadOnly) return;
        var span = SelectionSpan();
        if (span is null) return;
        var (start, end) = span.Value;
        // Rows are removed by session index, then the selection is cleared because its indices no
        // longer fit.
        _session.RemoveRows(start, end - start);
        ClearSelection();
    }

    [RelayCommand(CanExecute = nameof(CanUseLeftFile))]
    private void UseLeftFile() => UseSideFile(DiffEditSide.Left);

    [RelayCommand(CanExecute = nameof(CanUseRightFile))]
    private void UseRightFile() => UseSideFile(DiffEditSide.Right);

    private bool CanUseLeftFile => !RightReadOnly;
    private bool CanUseRightFile => !LeftReadOnly;

    /// <summary>
    /// The opposite side is the one that gets overwritten, so it must be writable.
    /// </summary>
    private void UseSideFile(DiffEditSide from)
    {
        if (!CanWriteSide(Opposite(from))) return;
        _session.UseSideFile(from);
        ClearSelection();
    }

    [RelayCommand(CanExecute = nameof(CanToggleMarked))]
    private void ToggleMarked()
    {
        var span = SelectionSpan();
        if (span is null) return;
        var (start, end) = span.Value;
        _session.ToggleMarked(start, end - start);
    }

    [RelayCommand(CanExecute = nameof(CanKeepOnlyMarked))]
    private void KeepOnlyMarked()
    {
        // Acts on the pane holding the selection, and only when that pane is writable.
        if (Selection.Side is not { } side || !CanWriteSide(side))
            return;
        _session.KeepOnlyMarkedBlocks(side);
        ClearSelection();
    }

    [RelayCommand(CanExecute = nameof(CanUseOppositeExceptHandEdited))]
    private void UseOppositeExceptHandEdited()
    {
        if (Selection.Side is not { } side || !CanWriteSide(side))
            return;
        _session.UseOppositeExceptMarkedAndHandEdited(side);
    }

    private bool CanToggleMarked => SelectionSpan() is not null && ActiveSideWritable();

    /// <summary>
    /// Disabled in inline view, and when no row marked on the active side has a line there.
    /// </summary>
    private bool CanKeepOnlyMarked =>
        ActiveSideWritable() && HasAnyMarkedOnActiveSide() && !InlineView;

    private bool CanUseOppositeExceptHandEdited => ActiveSideWritable();

    private bool ActiveSideWritable()
    {
        return Selection.Side is { } side && CanWriteSide(side);
    }

    private bool HasAnyMarkedOnActiveSide()
    {
        if (Selection.Side is null)
            return false;
        // A marked row counts only if it has a line on the active side.
        return Selection.Side switch
        {
            DiffEditSide.Left => _session.Rows.Any(row => row.IsMarked && row.HasLeft),
            DiffEditSide.Right => _session.Rows.Any(row => row.IsMarked && row.HasRight),
            _ => false,
        };
    }

    /// <summary>
    /// Runs before a pane's context menu opens. If the clicked line is outside the selection, or in
    /// the other pane, it selects the difference block under the line, or just that line when it
    /// sits in context. It then records the pane and the block that the Context* commands act on.
    /// </summary>
    public void PreparePaneContextMenu(DiffEditSide paneSide, int sourceViewLine)
    {
        // Out-of-range lines are clamped into the session; an empty session clamps to 0.
        if (sourceViewLine < 0 || sourceViewLine >= _session.Rows.Count)
            sourceViewLine = Math.Clamp(sourceViewLine, 0, Math.Max(0, _session.Rows.Count - 1));

        if (Selection.Side != paneSide || !Selection.CoversViewLine(sourceViewLine))
        {
            var block = DiffEditSession.FindDifferenceBlock(_session.Rows, sourceViewLine);
            // A block starting at 4 with count 3 selects rows 4 to 6 inclusive.
            if (block is { } b)
                Selection.SetBlock(paneSide, b.Start, b.Start + b.Count - 1);
            else
                Selection.SetBlock(paneSide, sourceViewLine, sourceViewLine);
        }

        _contextPane = paneSide;
        // Null when the clicked line is context; the commands that need a block are then disabled.
        _contextBlock = DiffEditSession.FindDifferenceBlock(_session.Rows, sourceViewLine);
        if (InlineView)
            SyncInlineSelectionFromSource(paneSide);
        NotifyContextMenuCommands();
    }

    public void PrepareInlinePaneContextMenu(int displayLine)
    {
        // Does nothing outside inline view, or before the inline session exists.
        if (!InlineView || _inlineDisplaySession is null || _inlineSelection is null)
            return;

        if (displayLine < 0 || displayLine >= _inlineDisplaySession.Rows.Count)
            displayLine = Math.Clamp(displayLine, 0, Math.Max(0, _inlineDisplaySession.Rows.Count - 1));

        // If a display line has no mapping, the display index itself is clamped into the source
        // session.
        if (!TryMapInlineViewLine(displayLine, out var sourceLine))
            sourceLine = Math.Clamp(displayLine, 0, Math.Max(0, _session.Rows.Count - 1));

        // Added display lines belong to the right pane; Removed and Context lines belong to the
        // left pane.
        var paneSide = displayLine < _inlineDisplaySession.Rows.Count
            && _inlineDisplaySession.Rows[displayLine].Kind == DiffEditRowKind.Added
            ? DiffEditSide.Right
            : DiffEditSide.Left;

        // A click inside the current inline selection keeps it and only refreshes the context
        // target. This lets a text selection in the single column survive the menu opening.
        if (_inlineSelection.CoversViewLine(displayLine))
        {
            _contextPane = paneSide;
            _contextBlock = DiffEditSession.FindDifferenceBlock(_session.Rows, sourceLine);
            NotifyContextMenuCommands();
            return;
        }

        // Otherwise the source selection is set as for a side-by-side click, and then mirrored
        // into the inline selection.
        PreparePaneContextMenu(paneSide, sourceLine);
    }

    /// <summary>
    /// Mirrors the source selection into the single inline column, whose selection always uses Left
    /// as its side. A text span within one line becomes a text span on the matching display line,
    /// with its columns ordered. A span over several lines, or a block, becomes a block covering
    /// every display line of those source rows.
    /// </summary>
    private void SyncInlineSelectionFromSource(DiffEditSide sourceSide)
    {
        if (_inlineSelection is null || _inlineDisplaySession is null)
            return;

        if (Selection.HasTextSpan)
        {
            var minLine = Math.Min(Selection.Origin.ViewLine, Selection.Caret.ViewLine);
            var maxLine = Math.Max(Selection.Origin.ViewLine, Selection.Caret.ViewLine);
            if (minLine == maxLine)
            {
                var displayLine = FindInlineDisplayLineForSourceSide(sourceSide, minLine);
                var startCol = Math.Min(Selection.Origin.Column, Selection.Caret.Column);
                var endCol = Math.Max(Selection.Origin.Column, Selection.Caret.Column);
                _inlineSelection.PressBody(DiffEditSide.Left, new ViewPosition(displayLine, startCol), extend: false);
                _inlineSelection.DragTo(new ViewPosition(displayLine, endCol));
                return;
            }

            if (TryGetInlineDisplaySpan(minLine, maxLine, out var displayStart, out var displayEnd))
            {
                _inlineSelection.SetBlock(DiffEditSide.Left, displayStart, displayEnd);
                return;
            }
        }
        else if (Selection.HasBlock)
        {
            if (TryGetInlineDisplaySpan(Selection.BlockStart!.Value, Selection.BlockEnd!.Value, out var displayStart, out var displayEnd))
                _inlineSelection.SetBlock(DiffEditSide.Left, displayStart, displayEnd);
        }
    }

    private bool TryGetInlineDisplaySpan(int minSource, int maxSource, out int displayStart, out int displayEnd)
    {
        displayStart = int.MaxValue;
        displayEnd = int.MinValue;
        for (var i = 0; i < _inlineSourceViewLines.Count; i++)
        {
            var src = _inlineSourceViewLines[i];
            if (src < minSource || src > maxSource)
                continue;
            displayStart = Math.Min(displayStart, i);
            displayEnd = Math.Max(displayEnd, i);
        }

        return displayStart <= displayEnd;
    }

    /// <summary>
    /// A Modified source row has two display lines; the left side picks the Removed one and the
    /// right side picks the Added one. Rows with one line return it, and unmapped rows return 0.
    /// </summary>
    private int FindInlineDisplayLineForSourceSide(DiffEditSide sourceSide, int sourceViewLine)
    {
        var candidates = new List<int>();
        for (var i = 0; i < _inlineSourceViewLines.Count; i++)
        {
            if (_inlineSourceViewLines[i] == sourceViewLine)
                candidates.Add(i);
        }

        if (candidates.Count <= 1)
        {
            return candidates.Count == 1 ? candidates[0] : 0;
        }

        foreach (var displayIndex in candidates)
        {
            var rowKind = _inlineDisplaySession!.Rows[displayIndex].Kind;
            if (sourceSide == DiffEditSide.Left && rowKind == DiffEditRowKind.Removed)
                return displayIndex;
            if (sourceSide == DiffEditSide.Right && rowKind == DiffEditRowKind.Added)
                return displayIndex;
        }

        return candidates[0];
    }

    private string GetClipboardSelectionText()
    {
        // In inline view, text selected in the inline column wins when it is non-empty; otherwise
        // the side-by-side selection is used. Both join lines with the selected line ending.
        if (InlineView && _inlineSelection is not null)
        {
            var inlineText = _inlineSelection.GetSelectedText(SelectedEol);
            if (inlineText.Length > 0)
                return inlineText;
        }

        return Selection.GetSelectedText(SelectedEol);
    }

    private void AttachInlineSelection(AlignedSelection selection)
    {
        selection.Changed += OnInlineSelectionChanged;
    }

    private void DetachInlineSelection(AlignedSelection? selection)
    {
        if (selection is not null)
            selection.Changed -= OnInlineSelectionChanged;
    }

    /// <summary>
    /// Copy and cut are the only commands that read the inline selection.
    /// </summary>
    private void OnInlineSelectionChanged(object? sender, EventArgs e)
    {
        CopyCommand.NotifyCanExecuteChanged();
        CutCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Set by PreparePaneContextMenu and PrepareInlinePaneContextMenu. They stay until the next
    /// preparation, so context commands act on the block where the menu was opened.
    /// </summary>
    private DiffEditSide? _contextPane;
    private (int Start, int Count)? _contextBlock;

    [RelayCommand(CanExecute = nameof(CanContextUseThis))]
    private void ContextUseThis()
    {
        if (_contextPane is not { } pane || _contextBlock is not { } block)
            return;
        // "Use this" copies the clicked pane's block over the other side.
        _session.CopyBlock(pane, block.Start, block.Count);
    }

    [RelayCommand(CanExecute = nameof(CanContextUseOther))]
    private void ContextUseOther()
    {
        if (_contextPane is not { } pane || _contextBlock is not { } block)
            return;
        // "Use other" copies the opposite side's block into the clicked pane.
        _session.CopyBlock(Opposite(pane), block.Start, block.Count);
    }

    [RelayCommand(CanExecute = nameof(CanContextUseBoth))]
    private void ContextUseBothFirst()
    {
        if (_contextPane is not { } pane || _contextBlock is not { } block)
            return;
        // Keeps both sides' lines in the clicked pane; thisFirst decides which side's lines come
        // first.
        _session.UseBothBlocks(pane, block.Start, block.Count, thisFirst: true);
    }

    [RelayCommand(CanExecute = nameof(CanContextUseBoth))]
    private void ContextUseBothLast()
    {
        if (_contextPane is not { } pane || _contextBlock is not { } block)
            return;
        _session.UseBothBlocks(pane, block.Start, block.Count, thisFirst: false);
    }

    [RelayCommand(CanExecute = nameof(CanContextMarkThis))]
    private void ContextMarkThis()
    {
        if (_contextBlock is not { } block)
            return;
        _session.SetMarked(block.Start, block.Count, marked: true);
    }

    [RelayCommand(CanExecute = nameof(CanContextUnmarkThis))]
    private void ContextUnmarkThis()
    {
        if (_contextBlock is not { } block)
            return;
        _session.SetMarked(block.Start, block.Count, marked: false);
    }

    [RelayCommand(CanExecute = nameof(CanContextUseWholeOtherFile))]
    private void ContextUseWholeOtherFile()
    {
        if (_contextPane is not { } pane)
            return;
        UseSideFile(Opposite(pane));
    }

    /// <summary>
    /// The copy and use commands are off in inline view; marking stays available there.
    /// </summary>
    private bool CanContextUseThis =>
        !InlineView && _contextBlock is not null && _contextPane is { } pane && CanWriteSide(Opposite(pane));

    private bool CanContextUseOther =>
        !InlineView && _contextBlock is not null && _contextPane is { } pane && CanWriteSide(pane);

    private bool CanContextUseBoth =>
        !InlineView &&
        _contextBlock is not null &&
        _contextPane is { } pane &&
        CanWriteSide(pane) &&
        ContextBlockHasFileLinesOnBothSides();

    private bool CanContextMarkThis =>
        _contextBlock is not null &&
        _contextPane is { } pane &&
        CanWriteSide(pane) &&
        ContextBlockHasUnmarkedLines();

    private bool CanContextUnmarkThis =>
        _contextBlock is not null &&
        _contextPane is { } pane &&
        CanWriteSide(pane) &&
        ContextBlockHasMarkedLines();

    private bool CanContextUseWholeOtherFile =>
        !InlineView && _contextPane is { } pane && CanWriteSide(pane);

    private bool ContextBlockHasFileLinesOnBothSides()
    {
        if (_contextBlock is not { } block)
            return false;
        var hasLeft = false;
        var hasRight = false;
        // Bounded by the session row count as well, so a block recorded before rows were removed
        // cannot index past the end.
        for (var i = block.Start; i < block.Start + block.Count && i < _session.Rows.Count; i++)
        {
            var row = _session.Rows[i];
            if (_session.GetText(DiffEditSide.Left, row) is not null) hasLeft = true;
            if (_session.GetText(DiffEditSide.Right, row) is not null) hasRight = true;
        }
        return hasLeft && hasRight;
    }

    private bool ContextBlockHasUnmarkedLines()
    {
        if (_contextBlock is not { } block)
            return false;
        for (var i = block.Start; i < block.Start + block.Count && i < _session.Rows.Count; i++)
        {
            if (!_session.Rows[i].IsMarked)
                return true;
        }
        return false;
    }

    private bool ContextBlockHasMarkedLines()
    {
        if (_contextBlock is not { } block)
            return false;
        for (var i = block.Start; i < block.Start + block.Count && i < _session.Rows.Count; i++)
        {
            if (_session.Rows[i].IsMarked)
                return true;
        }
        return false;
    }

    private void NotifyContextMenuCommands()
    {
        ContextUseThisCommand.NotifyCanExecuteChanged();
        ContextUseOtherCommand.NotifyCanExecuteChanged();
        ContextUseBothFirstCommand.NotifyCanExecuteChanged();
        ContextUseBothLastCommand.NotifyCanExecuteChanged();
        ContextMarkThisCommand.NotifyCanExecuteChanged();
        ContextUnmarkThisCommand.NotifyCanExecuteChanged();
        ContextUseWholeOtherFileCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
        CutCommand.NotifyCanExecuteChanged();
        PasteCommand.NotifyCanExecuteChanged();
        KeepOnlyMarkedCommand.NotifyCanExecuteChanged();
    }

    public void ExecuteMarkToggleShortcut()
    {
        // Widens the selection to the whole difference block under the caret, then toggles marks
        // only if ToggleMarked may run. A caret outside any block toggles whatever span the
        // selection already gives.
        if (Selection.Side is not { } pane)
            return;
        if (DiffEditSession.FindDifferenceBlock(_session.Rows, Selection.Caret.ViewLine) is { } block)
            Selection.SetBlock(pane, block.Start, block.Start + block.Count - 1);
        if (ToggleMarkedCommand.CanExecute(null))
            ToggleMarkedCommand.Execute(null);
    }

    public void ExecuteCollapseBlockShortcut()
    {
        // Starts from the caret's render row, or else the first selected render row, and walks up
        // to the nearest block-start row. A caret on a context row below a block therefore toggles
        // that block.
        var row = RowForSession(Selection.Caret.ViewLine);
        var renderIndex = row is not null ? Rows.IndexOf(row) : -1;
        if (renderIndex < 0)
            renderIndex = Rows.ToList().FindIndex(r => r.IsSelected);
        if (renderIndex < 0)
            return;
        for (var i = renderIndex; i >= 0; i--)
        {
            if (Rows[i].IsBlockStart)
            {
                ToggleBlockCollapseCommand.Execute(Rows[i]);
                return;
            }
        }
    }

    [RelayCommand]
    private void Reload() => _reload?.Invoke();

    public bool CanMarkResolved => _markResolved is not null;

    [RelayCommand]
    private async Task MarkResolvedAsync()
    {
        if (_markResolved is null)
            return;
        // Saves before resolving. Any save failure shows a notice and returns, so the file is
        // never marked resolved with unsaved failures.
        if (CanSave)
        {
            var failures = new List<string>();
            var savedAnySide = false;

            if (!LeftReadOnly && _pathForSide(DiffEditSide.Left) is { } leftPath)
            {
                var before = failures.Count;
                TrySave(leftPath, DiffEditSide.Left, failures);
                if (failures.Count == before)
                    savedAnySide = true;
            }

            if (!RightReadOnly && _pathForSide(DiffEditSide.Right) is { } rightPath)
            {
                var before = failures.Count;
                TrySave(rightPath, DiffEditSide.Right, failures);
                if (failures.Count == before)
                    savedAnySide = true;
            }

            if (failures.Count > 0)
            {
                Notice = _localization.Format("DiffEditorSaveFailed", string.Join("; ", failures));
                return;
            }

            if (savedAnySide)
            {
                _session.MarkSaved();
                CapturePersistedEncoding();
                SaveStatus = _localization.Get("DiffEditorSaved");
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged(nameof(IsDirty));
                OnPropertyChanged(nameof(HasUnsavedEdits));
            }
        }

        // _afterSave runs only once the resolve callback returns true.
        if (await _markResolved())
        {
            Notice = _localization.Get("DiffEditorMarkedResolved");
            _afterSave?.Invoke();
        }
    }

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task CopyAsync()
    {
        var text = GetClipboardSelectionText();
        if (text.Length == 0 || Clipboard is not { } clipboard)
            return;
        await clipboard.SetTextAsync(text);
        // Text spans report at least one line, because SelectedCount is 0 without a block.
        var lines = Math.Max(1, SelectedCount);
        Notice = _localization.Format("DiffEditorCopiedLines", lines);
    }

    private bool CanCopy => GetClipboardSelectionText().Length > 0;

    [RelayCommand(CanExecute = nameof(CanCut))]
    private async Task CutAsync()
    {
        // Copies first, then deletes only if deletion is still allowed.
        await CopyAsync();
        if (CanDeleteSelection)
            DeleteSelectionCommand.Execute(null);
    }

    /// <summary>
    /// Cut is disabled in inline view, even where copy works.
    /// </summary>
    private bool CanCut => !InlineView && CanDeleteSelection && GetClipboardSelectionText().Length > 0;

    [RelayCommand(CanExecute = nameof(CanPaste))]
    private async Task PasteAsync()
    {
        // The paste target is the start row of the selection span; the text is handed whole to
        // SetText at that row.
        if (SelectionSpan() is not { } span)
            return;
        var (start, end) = span;
        if (Clipboard is not { } clipboard)
            return;
        var text = await clipboard.TryGetTextAsync();
        if (string.IsNullOrEmpty(text))
            return;

        // Pasting into a side that cannot be written is refused without a notice.
        var targetSide = ChoosePasteSide(start, end);
        if (!CanWriteSide(targetSide))
            return;

        _session.BeginBatch();
        try
        {
            _session.SetText(targetSide, start, text);
        }
        finally
        {
            // EndBatch runs in finally, so a throwing SetText still closes the batch.
            _session.EndBatch();
        }

        Notice = _localization.Get("DiffEditorPasted");
    }

    /// <summary>
    /// Paste needs a span, side-by-side view, and a writable target as ChoosePasteSide picks it.
    /// </summary>
    private bool CanPaste => !InlineView && SelectionSpan() is not null &&
                             CanWriteSide(ChoosePasteSide(SelectionSpan()!.Value.Start, SelectionSpan()!.Value.EndExclusive));

    private bool CanDeleteSelection
    {
        get
        {
            if (!HasSelection)
                return false;
            if (Selection.HasTextSpan && Selection.Side is { } paneSide)
                return CanWriteSide(paneSide);
            // Row deletion removes both sides, so both must be writable.
            return !LeftReadOnly && !RightReadOnly;
        }
    }

    /// <summary>
    /// Prefers the right side when it is writable and any row in the span has a right line.
    /// Otherwise it falls back to the left, which may be read-only and so blocks the paste.
    /// </summary>
    private DiffEditSide ChoosePasteSide(int start, int end)
    {
        if (!RightReadOnly)
        {
            foreach (var row in DistinctSessionRows(start, end))
            {
                if (row.HasRight)
                    return DiffEditSide.Right;
            }
        }

        return DiffEditSide.Left;
    }

    /// <summary>
    /// Yields the first render row of each session row in [start, end). Rows hidden in collapsed
    /// blocks have no render row and are skipped.
    /// </summary>
    private IEnumerable<DiffEditorRowViewModel> DistinctSessionRows(int start, int end)
    {
        var seen = new HashSet<int>();
        foreach (var row in Rows)
        {
            if (row.SessionIndex < start || row.SessionIndex >= end)
                continue;
            if (!seen.Add(row.SessionIndex))
                continue;
            yield return row;
        }
    }

    [RelayCommand]
    private void OpenSearch() => IsSearchOpen = true;

    [RelayCommand]
    private void CloseSearch()
    {
        IsSearchOpen = false;
        // Clearing the query runs the empty search at once, which resets the counts.
        SearchQuery = string.Empty;
        ClearSearchHighlights();
    }

    [RelayCommand]
    private void SearchNext()
    {
        // Flushes a pending debounced search, so the step uses the current query.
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
        if (_pendingSearchDirty)
        {
            _searchDebounceTimer?.Stop();
            _pendingSearchDirty = false;
            RecomputeSearch(selectFirst: true);
        }
    }

    /// <summary>
    /// Search highlights are the selection, so the selection is cleared and the counts are reset.
    /// Matches are then counted over distinct visible session rows whose left or right text
    /// contains the query, ignoring case. A row containing the query twice counts once.
    /// </summary>
    private void RecomputeSearch(bool selectFirst = true)
    {
        ClearSearchHighlights();
        SearchCurrentMatch = 0;
        SearchMatchCount = 0;
        _currentMatchIndex = -1;
        OnPropertyChanged(nameof(SearchStatusText));

        if (SearchQuery.Length == 0)
            return;

        var query = SearchQuery;

        var seenBlocks = new HashSet<int>();
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            if (!seenBlocks.Add(row.SessionIndex)) continue;
            if (row.LeftText.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                row.RightText.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                SearchMatchCount++;
            }
        }

        // With selectFirst, the first match is selected and revealed; otherwise the selection
        // stays cleared.
        if (SearchMatchCount > 0 && selectFirst)
            MoveSearch(0);
        else
            OnPropertyChanged(nameof(SearchStatusText));
    }

    /// <summary>
    /// Rebuilds the match list on every call, so it reflects edits. direction 0 jumps to the first
    /// match, while 1 and -1 step from the current match and wrap around. With matches at render
    /// rows 2, 7 and 11 and the current one at 7, forward goes to 11 (match 3), and forward again
    /// wraps to 2.
    /// </summary>
    private void MoveSearch(int direction)
    {
        if (SearchQuery.Length == 0 || Rows.Count == 0)
            return;

        var matches = new List<DiffEditorRevealRequest>();
        var seenBlocks = new HashSet<int>();
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            if (!seenBlocks.Add(row.SessionIndex)) continue;
            if (!TrySearchHit(row, out var side, out var col))
                continue;
            matches.Add(new DiffEditorRevealRequest(i, side, col));
        }

        if (matches.Count == 0)
        {
            SearchCurrentMatch = 0;
            SearchMatchCount = 0;
            OnPropertyChanged(nameof(SearchStatusText));
            return;
        }

        SearchMatchCount = matches.Count;

        // An out-of-range current match yields -1, so forward picks the first match and backward
        // the last.
        var currentRow = SearchCurrentMatch >= 1 && SearchCurrentMatch <= matches.Count
            ? matches[SearchCurrentMatch - 1].RenderRow : -1;

        var slot = direction > 0
            ? FindNextSlot(matches, currentRow)
            : direction < 0
                ? FindPrevSlot(matches, currentRow)
                : 0;

        var chosen = matches[slot];
        SearchCurrentMatch = slot + 1;
        _currentMatchIndex = chosen.RenderRow;
        OnPropertyChanged(nameof(SearchStatusText));
        SelectSingleRow(chosen.RenderRow);
        ScrollRequested?.Invoke(chosen);
    }

    private bool TrySearchHit(DiffEditorRowViewModel row, out DiffEditSide side, out int column)
    {
        var left = row.LeftText.IndexOf(SearchQuery, StringComparison.OrdinalIgnoreCase);
        var right = row.RightText.IndexOf(SearchQuery, StringComparison.OrdinalIgnoreCase);

        if (left < 0 && right < 0)
        {
            side = DiffEditSide.Left;
            column = 0;
            return false;
        }

        // When both sides match, the hit lands on the default selection side and its column.
        if (left >= 0 && right >= 0)
        {
            side = DefaultSelectionSide();
            column = side == DiffEditSide.Left ? left : right;
            return true;
        }

        if (left >= 0)
        {
            side = DiffEditSide.Left;
            column = left;
            return true;
        }

        side = DiffEditSide.Right;
        column = right;
        return true;
    }

    [RelayCommand]
    private void ReplaceNext()
    {
        if (SearchQuery.Length == 0)
            return;
        if (SearchMatchCount == 0 || _currentMatchIndex < 0 || _currentMatchIndex >= Rows.Count)
            return;
        var row = Rows[_currentMatchIndex];
        var count = ReplaceRowOccurrences(row);
        if (count > 0)
            Notice = _localization.Format("DiffEditorReplacedCount", count);
        // Suppose match 3 of 5 is replaced and its row no longer matches. The count drops to 4,
        // the current match becomes 2, and MoveSearch(1) lands on the old fourth match, now third.
        var previousMatch = SearchCurrentMatch;
        var previousCount = SearchMatchCount;
        // selectFirst is false, so the selection is not jumped back to the first match before the
        // step.
        RecomputeSearch(selectFirst: false);
        if (SearchMatchCount > 0)
        {
            // Steps on from the match before the replaced row, or from the row itself when it
            // still matches.
            SearchCurrentMatch = SearchMatchCount < previousCount ? previousMatch - 1 : previousMatch;
            MoveSearch(1);
        }
    }

    [RelayCommand]
    private void ReplaceAll()
    {
        if (SearchQuery.Length == 0)
            return;
        var count = 0;
        // Collapsed blocks are expanded for the duration, so rows hidden by a collapse are
        // replaced too. The keys are restored in finally.
        var collapsed = _collapsedBlocks.ToList();
        _collapsedBlocks.Clear();
        RebuildRows();
        _session.BeginBatch();
        try
        {
            // Iterates a snapshot, so a rebuild of Rows during the edits cannot disturb the loop.
            foreach (var row in Rows.ToList())
                count += ReplaceRowOccurrences(row);
        }
        finally
        {
            _session.EndBatch();
            _collapsedBlocks.UnionWith(collapsed);
            RebuildRows();
        }

        // The notice is cleared when nothing was replaced.
        Notice = count > 0 ? _localization.Format("DiffEditorReplacedCount", count) : null;
        RecomputeSearch(selectFirst: false);
    }

    /// <summary>
    /// Replaces the query on each writable side of one row and returns how many occurrences were in
    /// the original text. With "Foo foo", query "foo" and replacement "bar", the side becomes "bar
    /// bar" and the count is 2.
    /// </summary>
    private int ReplaceRowOccurrences(DiffEditorRowViewModel row)
    {
        var count = 0;
        if (CanWriteSide(DiffEditSide.Left))
        {
            var updated = ReplaceOccurrences(row.LeftText, SearchQuery, ReplaceText);
            if (updated is not null && updated != row.LeftText)
            {
                count += CountOccurrences(row.LeftText, SearchQuery);
                _session.SetText(DiffEditSide.Left, row.SessionIndex, updated);
            }
        }

        if (CanWriteSide(DiffEditSide.Right))
        {
            var updated = ReplaceOccurrences(row.RightText, SearchQuery, ReplaceText);
            if (updated is not null && updated != row.RightText)
            {
                count += CountOccurrences(row.RightText, SearchQuery);
                _session.SetText(DiffEditSide.Right, row.SessionIndex, updated);
            }
        }

        return count;
    }

    /// <summary>
    /// Returns null when the text has no match. Otherwise it replaces non-overlapping matches,
    /// ignoring case, from left to right: "aaa" with query "aa" becomes the replacement followed by
    /// "a". The query must be non-empty, since an empty match would leave pos unchanged; callers
    /// return early on an empty SearchQuery.
    /// </summary>
    private static string? ReplaceOccurrences(string text, string query, string replacement)
    {
        if (!text.Contains(query, StringComparison.OrdinalIgnoreCase))
            return null;
        var sb = new StringBuilder(text.Length);
        var pos = 0;
        while (pos < text.Length)
        {
            var idx = text.IndexOf(query, pos, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                sb.Append(text, pos, text.Length - pos);
                break;
            }

            sb.Append(text, pos, idx - pos);
            sb.Append(replacement);
            pos = idx + query.Length;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Counts the same non-overlapping matches as ReplaceOccurrences, so "aaa" with "aa" counts 1.
    /// </summary>
    private static int CountOccurrences(string text, string query)
    {
        var count = 0;
        var pos = 0;
        while ((pos = text.IndexOf(query, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            count++;
            pos += query.Length;
        }

        return count;
    }

    private static int FindNextSlot(List<DiffEditorRevealRequest> matches, int currentRow)
    {
        // Takes the first match below the current row, wrapping to slot 0.
        var idx = matches.FindIndex(m => m.RenderRow > currentRow);
        return idx >= 0 ? idx : 0;
    }

    private static int FindPrevSlot(List<DiffEditorRevealRequest> matches, int currentRow)
    {
        var idx = -1;
        for (var i = 0; i < matches.Count; i++)
        {
            if (matches[i].RenderRow < currentRow)
                idx = i;
        }

        // Takes the last match above the current row, wrapping to the final slot.
        return idx >= 0 ? idx : matches.Count - 1;
    }

    private void SelectSingleRow(int index)
    {
        // Invalid render indices leave the selection unchanged.
        if (index < 0 || index >= Rows.Count)
            return;
        var session = Rows[index].SessionIndex;
        var side = DefaultSelectionSide();
        Selection.SetBlock(side, session, session);
        _selectionAnchor = session;
    }

    private void ClearSearchHighlights()
    {
        // Search highlighting is done through the selection, so clearing it clears the selection.
        ClearSelection();
    }

    [RelayCommand]
    private void OpenGoToLine() => IsGoToLineOpen = true;

    [RelayCommand]
    private void CloseGoToLine()
    {
        IsGoToLineOpen = false;
        GoToLineText = string.Empty;
    }

    [RelayCommand]
    private void GoToLine()
    {
        if (int.TryParse(GoToLineText, out var oneBased) && oneBased >= 1)
        {
            var index = oneBased - 1;
            if (index < Rows.Count)
            {
                SelectSingleRow(index);
                ScrollRequested?.Invoke(new DiffEditorRevealRequest(index, null, null));
                IsGoToLineOpen = false;
                GoToLineText = string.Empty;
                return;
            }
        }

        // Invalid or out-of-range input shows a notice and leaves the dialog open.
        Notice = _localization.Format("DiffEditorInvalidLine", GoToLineText);
    }

    [RelayCommand]
    private void ToggleViewBar() => IsViewBarVisible = !IsViewBarVisible;

    [RelayCommand]
    private void OpenHelp() => IsHelpOpen = true;

    [RelayCommand]
    private void CloseHelp() => IsHelpOpen = false;

    [RelayCommand]
    private void ToggleBlockCollapse(DiffEditorRowViewModel? row)
    {
        // Only block-start rows can toggle; the key is the block's first session index.
        if (row is null || !row.IsBlockStart) return;
        var sessionStart = row.SessionIndex;
        if (!_collapsedBlocks.Remove(sessionStart))
            _collapsedBlocks.Add(sessionStart);
        RebuildRows();
        // After the rebuild, the view scrolls back to the block start, since the rows below it
        // have shifted.
        ScrollRequested?.Invoke(new DiffEditorRevealRequest(Math.Max(0, FirstRenderIndexOf(sessionStart)), null, null));
    }

    [RelayCommand]
    private void NextConflict() => NavigateConflict(1);

    [RelayCommand]
    private void PrevConflict() => NavigateConflict(-1);

    private void NavigateConflict(int direction)
    {
        // Scans Rows as a ring, starting just past the anchor's render row and visiting up to n
        // rows. With no anchor (-1), a forward scan starts at row 0.
        var current = AnchorRenderRow(direction);
        var n = Rows.Count;
        for (var offset = 1; offset <= n; offset++)
        {
            var idx = direction > 0
                ? (current + offset) % n
                : (current - offset + n) % n;
            // Skips the negative index a modulo can yield when current is below 0.
            if (idx < 0 || idx >= n) continue;
            var row = Rows[idx];
            if (IsConflictRow(row))
            {
                SelectSingleRow(idx);
                NavigateRevealRequested?.Invoke(idx);
                return;
            }
        }

        Notice = _localization.Get("DiffEditorNoConflicts");
    }

    private static bool IsConflictRow(DiffEditorRowViewModel row)
    {
        // Matches only conflict start and end markers, on either side; separator lines are not
        // conflict rows.
        return row.LeftText.StartsWith("<<<<<<<", StringComparison.Ordinal)
               || row.LeftText.StartsWith(">>>>>>>", StringComparison.Ordinal)
               || row.RightText.StartsWith("<<<<<<<", StringComparison.Ordinal)
               || row.RightText.StartsWith(">>>>>>>", StringComparison.Ordinal);
    }

    [RelayCommand]
    private void NextInlineDiff() => NavigateInline(1);

    [RelayCommand]
    private void PrevInlineDiff() => NavigateInline(-1);

    private void NavigateInline(int direction)
    {
        var current = AnchorRenderRow(direction);
        var n = Rows.Count;
        for (var offset = 1; offset <= n; offset++)
        {
            var idx = direction > 0
                ? (current + offset) % n
                : (current - offset + n) % n;
            if (idx < 0 || idx >= n) continue;
            // Inline diffs are the Modified rows, which pair a changed left line with a changed
            // right line.
            if (Rows[idx].Kind == DiffEditRowKind.Modified)
            {
                SelectSingleRow(idx);
                NavigateRevealRequested?.Invoke(idx);
                return;
            }
        }

        Notice = _localization.Get("DiffEditorNoInlineDiffs");
    }

    /// <summary>
    /// The render row of the session row <c>_selectionAnchor</c> that a scan steps on from: its
    /// last render row going forward (inline view shows a Modified row twice), else its first;
    /// -1 with no anchor or a hidden one.
    /// </summary>
    private int AnchorRenderRow(int direction)
    {
        var current = _selectionAnchor >= 0 ? FirstRenderIndexOf(_selectionAnchor) : -1;
        // If session row 4 renders at rows 6 and 7, a forward step starts after 7 and a backward
        // step before 6.
        while (direction > 0 && current >= 0 && current + 1 < Rows.Count && Rows[current + 1].SessionIndex == _selectionAnchor)
            current++;
        return current;
    }

    [RelayCommand]
    private void NextDiff() => NavigateDiff(1);

    [RelayCommand]
    private void PrevDiff() => NavigateDiff(-1);

    private void NavigateDiff(int direction)
    {
        // Groups consecutive non-context render rows into blocks, so a collapsed block counts as
        // its single visible start row.
        if (Rows.Count == 0) return;
        var blocks = new List<(int Start, int Count)>();
        var i = 0;
        while (i < Rows.Count)
        {
            if (Rows[i].Kind == DiffEditRowKind.Context) { i++; continue; }
            var start = i;
            while (i < Rows.Count && Rows[i].Kind != DiffEditRowKind.Context) i++;
            blocks.Add((start, i - start));
        }

        if (blocks.Count == 0)
        {
            Notice = _localization.Get("DiffEditorNoDifferences");
            return;
        }

        // Without an anchor, the search starts from render row 0.
        var current = _selectionAnchor >= 0 ? FirstRenderIndexOf(_selectionAnchor) : 0;
        (int Start, int Count) target;
        if (direction > 0)
        {
            target = blocks.FirstOrDefault(b => b.Start > current);
            // A default tuple has Count 0 and means no block was found, because real blocks have
            // at least one row. In that case the search wraps to the first or last block.
            if (target.Count == 0) target = blocks[0];
        }
        else
        {
            target = blocks.LastOrDefault(b => b.Start < current);
            if (target.Count == 0) target = blocks[^1];
        }

        // Converts the block's first and last render rows back to session rows for the selection.
        var sessionStart = Rows[target.Start].SessionIndex;
        var sessionEnd = Rows[target.Start + target.Count - 1].SessionIndex;
        var side = DefaultSelectionSide();
        Selection.SetBlock(side, sessionStart, sessionEnd);
        _selectionAnchor = sessionStart;
        NavigateRevealRequested?.Invoke(target.Start);
    }

    internal int FindFirstDifferenceRow()
    {
        for (var i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].Kind != DiffEditRowKind.Context)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Selects the first run of non-context render rows. With requestNavigation false, it selects
    /// without asking the view to scroll.
    /// </summary>
    public void RevealFirstDifference(bool requestNavigation = true)
    {
        var firstDiff = FindFirstDifferenceRow();
        if (firstDiff < 0)
            return;

        var blockEnd = firstDiff;
        while (blockEnd < Rows.Count && Rows[blockEnd].Kind != DiffEditRowKind.Context)
            blockEnd++;

        var sessionStart = Rows[firstDiff].SessionIndex;
        var sessionEnd = Rows[blockEnd - 1].SessionIndex;
        var side = DefaultSelectionSide();
        Selection.SetBlock(side, sessionStart, sessionEnd);
        _selectionAnchor = sessionStart;
        if (requestNavigation)
            NavigateRevealRequested?.Invoke(firstDiff);
    }

    private void UpdateGutterWidths()
    {
        // Both gutters use the width for the larger line count, so the two panes stay the same
        // width.
        var w = GutterWidthFor(Math.Max(_session.Left.LineCount, _session.Right.LineCount));
        LeftGutterWidth = w;
        RightGutterWidth = w;
    }

    private int ComputeMaxLineColumns()
    {
        var m = 0;
        foreach (var row in Rows)
        {
            // Side-by-side view takes the wider of both texts across all visible rows.
            m = Math.Max(m, DisplayColumns.Count(row.LeftText.AsSpan()));
            m = Math.Max(m, DisplayColumns.Count(row.RightText.AsSpan()));
        }
        return m;
    }

    [RelayCommand]
    private void SelectWhitespaceCompareAll() => WhitespaceComparePolicy = WhitespaceComparePolicy.CompareAll;

    [RelayCommand]
    private void SelectWhitespaceIgnoreChanges() => WhitespaceComparePolicy = WhitespaceComparePolicy.IgnoreChanges;

    [RelayCommand]
    private void SelectWhitespaceIgnoreAll() => WhitespaceComparePolicy = WhitespaceComparePolicy.IgnoreAll;

    private void NotifyPaneReadOnly()
    {
        OnPropertyChanged(nameof(LeftPaneIsReadOnly));
        OnPropertyChanged(nameof(RightPaneIsReadOnly));
    }

    private void NotifyBlockCommands()
    {
        CopySelectionToRightCommand.NotifyCanExecuteChanged();
        CopySelectionToLeftCommand.NotifyCanExecuteChanged();
        CopyTextSelectionToRightCommand.NotifyCanExecuteChanged();
        CopyTextSelectionToLeftCommand.NotifyCanExecuteChanged();
        DeleteSelectionCommand.NotifyCanExecuteChanged();
        PasteCommand.NotifyCanExecuteChanged();
        ToggleMarkedCommand.NotifyCanExecuteChanged();
        KeepOnlyMarkedCommand.NotifyCanExecuteChanged();
        UseOppositeExceptHandEditedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Needs unsaved edits and a path for every writable side; read-only sides need no path.
    /// </summary>
    public bool CanSave =>
        HasUnsavedEdits &&
        (LeftReadOnly || _pathForSide(DiffEditSide.Left) is not null) &&
        (RightReadOnly || _pathForSide(DiffEditSide.Right) is not null);

    public bool CanUndo => _session.CanUndo;
    public bool CanRedo => _session.CanRedo;
    public bool IsDirty => _session.IsDirty;

    public ICommand CopyLeftToRightCommand => CopyRowCommand(DiffEditSide.Left);
    public ICommand CopyRightToLeftCommand => CopyRowCommand(DiffEditSide.Right);

    /// <summary>
    /// Each command is created once and cached, so bindings get the same instance on every read.
    /// </summary>
    private ICommand CopyRowCommand(DiffEditSide from) =>
        from == DiffEditSide.Left
            ? _copyLeftToRight ??= new RelayCommand<DiffEditorRowViewModel>(
                row => CopyRow(from, row), row => row is not null)
            : _copyRightToLeft ??= new RelayCommand<DiffEditorRowViewModel>(
                row => CopyRow(from, row), row => row is not null);

    private RelayCommand<DiffEditorRowViewModel>? _copyLeftToRight;
    private RelayCommand<DiffEditorRowViewModel>? _copyRightToLeft;

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // Any session change ends deferred mode, so rebuilt rows compute word spans live.
        _mountingWithDeferredWordLevel = false;
        RebuildRows();
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(HasUnsavedEdits));
        OnPropertyChanged(nameof(DiffStatText));
        NotifyBlockCommands();
        NotifyContextMenuCommands();
        if (InlineView)
            RebuildInlineDisplaySession();
        // Any change after a save hides the "Saved" status.
        if (SaveStatus is not null)
            SaveStatus = null;
    }

    /// <summary>
    /// Rebuilds every render row from the session. Difference blocks are found first. Then, row by
    /// row, the code tracks the block each row belongs to, hides the rows after the start of a
    /// collapsed block, and emits one render row per visible session row, or two for a Modified row
    /// in inline view. Finally it copies each row's word spans back to the session rows and
    /// re-applies the selection.
    /// </summary>
    private void RebuildRows()
    {
        Rows.Clear();
        // Shown kinds are rebuilt together with the rows, so ShownKind never reports kinds from an
        // earlier policy.
        _shownKinds.Clear();
        UpdateGutterWidths();

        // Compute difference blocks.
        var blocks = new List<(int Start, int Count)>();
        {
            var i = 0;
            while (i < _session.Rows.Count)
            {
                if (_session.Rows[i].Kind == DiffEditRowKind.Context) { i++; continue; }
                var start = i;
                while (i < _session.Rows.Count && _session.Rows[i].Kind != DiffEditRowKind.Context) i++;
                blocks.Add((start, i - start));
            }
        }

        // Ignore collapsed-block keys whose block no longer exists.
        var collapsedBlocks = new HashSet<int>(_collapsedBlocks);
        // Collapsing needs a block of more than one row. If edits moved a block start from 5 to 6,
        // the key 5 is ignored in this rebuild but kept in _collapsedBlocks.
        collapsedBlocks.RemoveWhere(start => !blocks.Any(b => b.Start == start && b.Count > 1));

        // True at the start and after each context row, so the first non-context row after it is a
        // block start.
        var inCollapsedBlock = true;
        var currentBlockStart = -1;
        var currentBlockSize = 0;
        for (var rowIndex = 0; rowIndex < _session.Rows.Count; rowIndex++)
        {
            var row = _session.Rows[rowIndex];
            var isBlockStart = inCollapsedBlock && row.Kind != DiffEditRowKind.Context;
            if (isBlockStart)
            {
                // Every block start is found, because blocks were computed from the same rows. A
                // miss would return (0, 0) and leave the previous block's values in place.
                var (st, sz) = blocks.Find(b => b.Start == rowIndex);
                if (sz > 0) { currentBlockStart = st; currentBlockSize = sz; }
            }

            // currentBlockStart carries over into the following context rows, but hidden also
            // requires the row to fall inside the block's range, so those rows stay visible.
            var isCollapsed = currentBlockStart >= 0 && collapsedBlocks.Contains(currentBlockStart);
            // For a collapsed block starting at 4 with size 3, rows 5 and 6 are hidden and row 4
            // shows a summary of 2 lines.
            var hidden = isCollapsed && rowIndex > currentBlockStart && rowIndex < currentBlockStart + currentBlockSize;

            if (!hidden)
            {
                // Inline view shows a Modified row as a left half, then a right half; only the
                // first half carries the block-start and collapse state.
                if (InlineView && row.Kind == DiffEditRowKind.Modified)
                {
                    AddRenderRow(rowIndex, DiffEditSide.Left, isBlockStart, currentBlockSize, isCollapsed);
                    AddRenderRow(rowIndex, DiffEditSide.Right, false, 0, false);
                }
                else
                {
                    // Other rows in inline view are tagged with the right side when they have a
                    // right line; side-by-side rows carry no side.
                    var inlineSide = row.HasRight ? DiffEditSide.Right : DiffEditSide.Left;
                    AddRenderRow(rowIndex, InlineView ? inlineSide : null, isBlockStart, currentBlockSize, isCollapsed);
                }
            }

            inCollapsedBlock = row.Kind == DiffEditRowKind.Context;
        }
        MaxLineColumns = ComputeMaxLineColumns();

        // The first render row of each session row supplies that row's spans.
        var existingSpansBySession = new Dictionary<int, DiffEditorRowViewModel>();
        foreach (var vm in Rows)
        {
            if (!existingSpansBySession.ContainsKey(vm.SessionIndex))
                existingSpansBySession[vm.SessionIndex] = vm;
        }
        for (var i = 0; i < _session.Rows.Count; i++)
        {
            var row = _session.Rows[i];
            // Spans are copied back onto the session rows only when word-level diff is live.
            // Hidden rows and deferred mode leave empty spans.
            if (WordLevelDiff && !_mountingWithDeferredWordLevel && existingSpansBySession.TryGetValue(i, out var existing))
            {
                row.LeftWordSpans = existing.LeftDiffSpans;
                row.RightWordSpans = existing.RightDiffSpans;
            }
            else
            {
                row.LeftWordSpans = ImmutableArray<InlineSpan>.Empty;
                row.RightWordSpans = ImmutableArray<InlineSpan>.Empty;
            }
        }
        ApplySelection();
        OnPropertyChanged(nameof(DiffStatText));
        WordLevelSpansUpdated?.Invoke();
    }

    /// <summary>
    /// Keyed by the session row instance; when a row renders twice, the last render row written
    /// wins.
    /// </summary>
    private readonly Dictionary<DiffEditRow, DiffEditRowKind> _shownKinds = new();

    /// <summary>
    /// The kind the panes tint a session row as: its render row's kind, in which a whitespace-only
    /// change counts as context while whitespace is ignored.
    /// </summary>
    public DiffEditRowKind ShownKind(DiffEditRow row) => _shownKinds.TryGetValue(row, out var kind) ? kind : row.Kind;

    /// <summary>
    /// Exposed so callers can await the background computation; it stays null when nothing was
    /// started.
    /// </summary>
    public Task? DeferredWordLevelTask { get; private set; }

    public event Action? WordLevelSpansUpdated;

    /// <summary>
    /// One-shot: the flag is cleared first, so later calls return at once. It collects Modified
    /// rows whose two lines differ, computes their spans on a worker thread and posts the results
    /// to the UI thread. Each result is checked against the current session text before it is
    /// applied, so stale results are dropped.
    /// </summary>
    public void StartDeferredWordLevelComputation(CancellationToken ct = default)
    {
        if (!_mountingWithDeferredWordLevel)
            return;
        _mountingWithDeferredWordLevel = false;
        if (!WordLevelDiff)
            return;

        var pairs = new List<(int SessionIndex, string Left, string Right)>();
        for (var i = 0; i < _session.Rows.Count; i++)
        {
            var row = _session.Rows[i];
            if (row.Kind != DiffEditRowKind.Modified)
                continue;
            if (row.LeftIndex is not { } leftIndex || row.RightIndex is not { } rightIndex)
                continue;
            var left = _session.Left.GetLine(leftIndex);
            var right = _session.Right.GetLine(rightIndex);
            if (left == right)
                continue;
            pairs.Add((i, left, right));
        }

        if (pairs.Count == 0)
            return;

        // The policy is captured here, so a change made while the task runs does not affect this
        // computation.
        var ignoreWhitespace = WhitespaceComparePolicy != WhitespaceComparePolicy.CompareAll;
        var compareWhitespace = WhitespaceComparePolicy == WhitespaceComparePolicy.CompareAll;
        var ignoreWhitespaceForInline = WhitespaceComparePolicy == WhitespaceComparePolicy.IgnoreAll;
        DeferredWordLevelTask = Task.Run(() =>
        {
            var results = new List<(int SessionIndex, string Left, string Right,
                ImmutableArray<InlineSpan> LeftSpans, ImmutableArray<InlineSpan> RightSpans)>(pairs.Count);
            foreach (var (sessionIndex, left, right) in pairs)
            {
                if (ct.IsCancellationRequested)
                    return;
                var shouldCompute = left != right;
                var whitespaceOnlyDifference = shouldCompute
                    && string.Equals(
                        DiffEditorRowViewModel.NormalizeWhitespace(left),
                        DiffEditorRowViewModel.NormalizeWhitespace(right),
                        StringComparison.Ordinal);
                // Under IgnoreChanges or IgnoreAll, rows that differ only in whitespace get no
                // computed spans. IgnoreAll additionally records empty spans for them, while
                // IgnoreChanges leaves them out of the results.
                if ((ignoreWhitespace || !compareWhitespace) && whitespaceOnlyDifference)
                    shouldCompute = false;
                if (shouldCompute)
                {
                    var (leftSpans, rightSpans) = InlineDiffCalculator.Compute(left, right);
                    results.Add((sessionIndex, left, right, leftSpans, rightSpans));
                }
                else if (ignoreWhitespaceForInline && whitespaceOnlyDifference)
                {
                    results.Add((sessionIndex, left, right, ImmutableArray<InlineSpan>.Empty, ImmutableArray<InlineSpan>.Empty));
                }
            }

            if (ct.IsCancellationRequested)
                return;

            // Rows and session rows are touched only on the UI thread; the worker only computes.
            Dispatcher.UIThread.Post(() =>
            {
                if (ct.IsCancellationRequested)
                    return;
                var existingBySession = new Dictionary<int, DiffEditorRowViewModel>();
                foreach (var vm in Rows)
                {
                    if (!existingBySession.ContainsKey(vm.SessionIndex))
                        existingBySession[vm.SessionIndex] = vm;
                }

                foreach (var (sessionIndex, left, right, leftSpans, rightSpans) in results)
                {
                    // The unsigned cast rejects both negative and too-large indices in one
                    // comparison.
                    if ((uint)sessionIndex >= (uint)_session.Rows.Count)
                        continue;
                    var sessionRow = _session.Rows[sessionIndex];
                    if (sessionRow.Kind != DiffEditRowKind.Modified)
                        continue;
                    if (sessionRow.LeftIndex is not { } li || sessionRow.RightIndex is not { } ri)
                        continue;
                    // Skips rows whose text changed after it was captured, since their spans would
                    // no longer fit.
                    if (_session.Left.GetLine(li) != left || _session.Right.GetLine(ri) != right)
                        continue;
                    sessionRow.LeftWordSpans = leftSpans;
                    sessionRow.RightWordSpans = rightSpans;
                    if (existingBySession.TryGetValue(sessionIndex, out var vm))
                        vm.SetDiffSpans(leftSpans, rightSpans);
                }

                // Raised even when every result was skipped, so listeners redraw after the pass
                // either way.
                WordLevelSpansUpdated?.Invoke();
            });
        }, ct);
    }

    private void AddRenderRow(int sessionIndex, DiffEditSide? inlineSide, bool isBlockStart, int blockSize, bool blockCollapsed)
    {
        // Word spans are computed in the constructor only when word-level diff is on and mounting
        // is not deferred.
        var computeWordSpansLive = !_mountingWithDeferredWordLevel && WordLevelDiff;
        var vm = new DiffEditorRowViewModel(_session.Rows[sessionIndex], _session, ShowWhitespace, LeftReadOnly, RightReadOnly, LeftGutterWidth, RightGutterWidth, TreatWhitespaceOnlyAsContext, computeWordSpansLive, ignoreWhitespaceForInline: WhitespaceComparePolicy == WhitespaceComparePolicy.IgnoreAll, compareWhitespace: WhitespaceComparePolicy == WhitespaceComparePolicy.CompareAll, inlineSide: inlineSide)
        {
            SessionIndex = sessionIndex,
            IsSelected = Selection.HasBlock
                && sessionIndex >= Selection.BlockStart!.Value
                && sessionIndex <= Selection.BlockEnd!.Value,
            IsBlockStart = isBlockStart,
        };

        if (isBlockStart && blockSize > 0)
        {
            vm.BlockSize = blockSize;
            if (blockCollapsed)
            {
                vm.IsBlockCollapsed = true;
                // The summary counts the hidden rows, which is the block size minus the visible
                // start row.
                vm.CollapsedSummary = _localization.Format("DiffEditorCollapsedLines", blockSize - 1);
            }
        }

        Rows.Add(vm);
        // Records the kind this render row shows, for ShownKind and the inline rebuild.
        _shownKinds[vm.Source] = vm.Kind;
    }

    /// <summary>
    /// Returns -1 when the session row is hidden in a collapsed block or out of range.
    /// </summary>
    public int FirstRenderIndexOf(int sessionIndex)
    {
        for (var i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].SessionIndex == sessionIndex)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// In inline view, this picks the render half for the requested side; side-by-side rows match
    /// any side. With no match on the side, it falls back to the first render row.
    /// </summary>
    public int RenderIndexOf(int sessionIndex, DiffEditSide side)
    {
        for (var i = 0; i < Rows.Count; i++)
        {
            var vm = Rows[i];
            if (vm.SessionIndex != sessionIndex)
                continue;
            if (!vm.IsInlineRender || vm.InlineSide == side)
                return i;
        }

        return FirstRenderIndexOf(sessionIndex);
    }

    public void CommitEdit(DiffEditSide side, int rowIndex, string text)
    {
        // rowIndex is a session row index; out-of-range indices are ignored.
        if (rowIndex < 0 || rowIndex >= _session.Rows.Count)
            return;
        _session.SetText(side, rowIndex, text);
    }

    public int InsertLineBelow(DiffEditSide side, int rowIndex)
    {
        // rowIndex may equal the row count. It returns rowIndex + 1, the index just below, or -1
        // when rejected.
        if (rowIndex < 0 || rowIndex > _session.Rows.Count)
            return -1;
        _session.InsertLine(side, rowIndex, string.Empty);
        return rowIndex + 1;
    }

    public void RemoveLine(DiffEditSide side, int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _session.Rows.Count)
            return;
        _session.RemoveLine(side, rowIndex);
    }

    /// <summary>
    /// Copies one row from the given side to the opposite side, which must be writable.
    /// </summary>
    public void CopyRow(DiffEditSide from, DiffEditorRowViewModel row)
    {
        if (row is null) return;
        if (!CanWriteSide(Opposite(from))) return;
        _session.CopyRow(from, row.SessionIndex);
    }

    private bool CanWriteSide(DiffEditSide side) =>
        side == DiffEditSide.Left ? !LeftReadOnly : !RightReadOnly;
    private bool TreatWhitespaceOnlyAsContext => WhitespaceComparePolicy != WhitespaceComparePolicy.CompareAll;

    private static DiffEditSide Opposite(DiffEditSide side) =>
        side == DiffEditSide.Left ? DiffEditSide.Right : DiffEditSide.Left;

    [RelayCommand]
    private void Save()
    {
        // Each writable side with a path is saved independently. One failure lists every message
        // in the notice, and the session stays dirty.
        var failures = new List<string>();
        var savedAnyFile = false;

        if (!LeftReadOnly && _pathForSide(DiffEditSide.Left) is { } leftPath)
        {
            var before = failures.Count;
            TrySave(leftPath, DiffEditSide.Left, failures);
            if (failures.Count == before)
                savedAnyFile = true;
        }

        if (!RightReadOnly && _pathForSide(DiffEditSide.Right) is { } rightPath)
        {
            var before = failures.Count;
            TrySave(rightPath, DiffEditSide.Right, failures);
            if (failures.Count == before)
                savedAnyFile = true;
        }

        if (failures.Count > 0)
        {
            Notice = _localization.Format("DiffEditorSaveFailed", string.Join("; ", failures));
            return;
        }

        // When nothing was written, no state changes and _afterSave does not run.
        if (!savedAnyFile)
            return;
        Notice = null;
        // Marks the session saved and resets the encoding baseline, so HasUnsavedEdits turns
        // false.
        _session.MarkSaved();
        CapturePersistedEncoding();
        SaveStatus = _localization.Get("DiffEditorSaved");
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(HasUnsavedEdits));
        _afterSave?.Invoke();
    }

    /// <summary>
    /// Writes the right side to the given path. It does not check RightReadOnly or mark the session
    /// saved, so IsDirty and HasUnsavedEdits stay unchanged.
    /// </summary>
    public void SaveRightTo(string path)
    {
        var failures = new List<string>();
        TrySave(path, DiffEditSide.Right, failures);
        if (failures.Count > 0)
        {
            Notice = _localization.Format("DiffEditorSaveFailed", string.Join("; ", failures));
            return;
        }

        SaveStatus = _localization.Get("DiffEditorSaved");
    }

    private void TrySave(string path, DiffEditSide side, List<string> failures)
    {
        try
        {
            // Joins the lines with "\n", then saves with the selected encoding and line ending.
            TextFileEncoding.SaveText(
                path,
                _session.GetFullText(side, "\n"),
                SelectedEncoding,
                SelectedEol);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only I/O, access and argument errors become messages; other exceptions propagate to
            // the caller.
            failures.Add(ex.Message);
        }
    }

    [RelayCommand]
    private void Undo()
    {
        // Notifications are raised only when an undo actually happened.
        if (_session.Undo())
        {
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
            OnPropertyChanged(nameof(IsDirty));
            OnPropertyChanged(nameof(HasUnsavedEdits));
        }
    }

    [RelayCommand]
    private void Redo()
    {
        // Notifications are raised only when a redo actually happened.
        if (_session.Redo())
        {
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
            OnPropertyChanged(nameof(IsDirty));
            OnPropertyChanged(nameof(HasUnsavedEdits));
        }
    }

    [RelayCommand]
    private Task CopyLeftTextAsync(DiffEditorRowViewModel? row) =>
        CopyRowTextAsync(row, DiffEditSide.Left);

    [RelayCommand]
    private Task CopyRightTextAsync(DiffEditorRowViewModel? row) =>
        CopyRowTextAsync(row, DiffEditSide.Right);

    [RelayCommand]
    private void InsertBelowLeft(DiffEditorRowViewModel? row) => InsertBelow(row, DiffEditSide.Left);

    [RelayCommand]
    private void InsertBelowRight(DiffEditorRowViewModel? row) => InsertBelow(row, DiffEditSide.Right);

    [RelayCommand]
    private void DeleteLeft(DiffEditorRowViewModel? row) => DeleteRow(row, DiffEditSide.Left);

    [RelayCommand]
    private void DeleteRight(DiffEditorRowViewModel? row) => DeleteRow(row, DiffEditSide.Right);

    private void InsertBelow(DiffEditorRowViewModel? row, DiffEditSide side)
    {
        if (row is null) return;
        if (!CanWriteSide(side)) return;
        // Inserts by the row's session index, and only into a writable side.
        _session.InsertLine(side, row.SessionIndex, string.Empty);
    }

    private void DeleteRow(DiffEditorRowViewModel? row, DiffEditSide side)
    {
        if (row is null) return;
        if (!CanWriteSide(side)) return;
        // Removes the line by the row's session index, and only from a writable side.
        _session.RemoveLine(side, row.SessionIndex);
    }

    public void CopyRowOrSelection(DiffEditSide from, DiffEditorRowViewModel row)
    {
        // A block of several rows that contains the clicked row is copied whole; otherwise only
        // the clicked row is copied.
        var selected = Selection.GetBlockViewLines();
        if (selected.Count > 1 && selected.Contains(row.SessionIndex))
            CopySelectionTo(from);
        else
            CopyRow(from, row);
    }

    public void CopyActiveBlock(DiffEditSide from)
    {
        // Without a block, this copies the caret's row; with a one-row block, that row; with more
        // rows, the whole block. A row hidden in a collapsed block has no render row and is not
        // copied.
        var selected = Selection.GetBlockViewLines();
        if (selected.Count == 0)
        {
            if (Selection.Side is null)
                return;
            var caretRow = RowForSession(Selection.Caret.ViewLine);
            if (caretRow is not null)
                CopyRow(from, caretRow);
            return;
        }

        if (selected.Count == 1)
        {
            var row = RowForSession(selected[0]);
            if (row is not null)
                CopyRow(from, row);
            return;
        }

        CopySelectionTo(from);
    }

    public async Task CopyRowTextAsync(DiffEditorRowViewModel? row, DiffEditSide side)
    {
        // A missing row, or an empty side, copies nothing.
        if (row is null) return;
        var text = side == DiffEditSide.Left ? row.LeftText : row.RightText;
        if (text.Length == 0) return;
        // Uses the Clipboard property. With whitespace shown, marks are removed before copying.
        var clipboard = Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(ShowWhitespace ? WhitespaceDisplay.Hide(text) : text);
    }
}
