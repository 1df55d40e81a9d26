using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.DiffTool;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Merge;
using MultiGitGui.Core.Text;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.Services;
using System.Collections.Immutable;
using System.Collections.ObjectModel;

namespace MultiGitGui.Ui.ViewModels;

/// <summary>
/// Top-down, unified-file merge editor session state.
///
/// This first phase owns only non-UI data and commands. The view is responsible for
/// attaching <see cref="ResultDocument"/> to the Avalonia editor and feeding user text edits
/// into it.
/// </summary>
public sealed partial class MergeEditorViewModel : ObservableObject
{
    private readonly IConflictDataSource _dataSource;
    private readonly MergePlanBuilder _mergePlan;
    private readonly ILocalizationService _localization;
    private readonly Func<Task<bool>>? _markResolved;
    private readonly List<MergeConflictBlock> _conflicts = new();
    private List<(int Start, int Length)> _resultSpans = new();
    // The Result lines as of the last edit or span update, to place the next hand edit.
    private List<string> _resultLinesBefore = new();
    // per-source display model (built once in ApplyLoadedPlan; never mutated by accept)
    private ImmutableArray<MergeSideRow> _sideRows = ImmutableArray<MergeSideRow>.Empty;
    private int[] _conflictFirstRow = Array.Empty<int>();
    private MergeDocument? _lastDocument;
    private bool _loadFailed;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isSaving;
    /// <summary>True when the last save completed successfully.</summary>
    public bool LastSaveSucceeded { get; private set; }
    [ObservableProperty] private string? _statusText;
    [ObservableProperty] private int _currentConflictIndex;
    [ObservableProperty] private bool _showBase;

    // ---- per-source paneled view (top-down layout) ----
    public ObservableCollection<MergeEditorPaneRow> OursRows { get; } = new();
    public ObservableCollection<MergeEditorPaneRow> BaseRows { get; } = new();
    public ObservableCollection<MergeEditorPaneRow> TheirsRows { get; } = new();

    public MergeEditorViewModel(
        IConflictDataSource dataSource,
        MergePlanBuilder mergePlan,
        ILocalizationService localization,
        Func<Task<bool>>? markResolved = null)
    {
        _dataSource = dataSource;
        _mergePlan = mergePlan;
        _localization = localization;
        _markResolved = markResolved;
        Localization = localization;
        ResultDocument = new EditableDocument(string.Empty);
        // Any text edit, including accepts, undo and redo, can change dirtiness and the presence
        // of markers, so the dependent properties and both commands are refreshed on every change.
        ResultDocument.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(HasUnresolvedMarkers));
            OnPropertyChanged(nameof(HasUnsavedEdits));
            OnPropertyChanged(nameof(CanSave));
            SaveCommand.NotifyCanExecuteChanged();
            MarkResolvedCommand.NotifyCanExecuteChanged();
        };
    }

    public ILocalizationService Localization { get; }

    public string ResultFilePath => _dataSource.ResultFilePath;

    /// <summary>Updates the editor status line (e.g. after an external save).</summary>
    public void ShowStatus(string message) => StatusText = message;

    /// <summary>Merged text shown and edited in the Result pane.</summary>
    public EditableDocument ResultDocument { get; }

    public DiffEditSession? OursSession { get; private set; }
    public DiffEditSession? BaseSession { get; private set; }
    public DiffEditSession? TheirsSession { get; private set; }
    public DiffEditSession? ResultSession { get; private set; }

    public AlignedSelection? OursSelection { get; private set; }
    public AlignedSelection? BaseSelection { get; private set; }
    public AlignedSelection? TheirsSelection { get; private set; }

    /// <summary>Remembered vertical scroll of the three read-only panes (survives tab switches).</summary>
    public double ReadOnlyScrollY { get; set; }

    /// <summary>Remembered vertical scroll of the editable Result pane (survives tab switches).</summary>
    public double ResultScrollY { get; set; }
    public AlignedSelection? ResultSelection { get; private set; }

    public string? MergeEditorCountText => _conflicts.Count == 0
        ? null
        : _localization.Format("MergeEditorCount", CurrentConflictIndex + 1, _conflicts.Count);

    public bool HasConflicts => _conflicts.Count > 0;

    /// <summary>True while the Result lines still contain Git conflict markers (<c>&lt;&lt;&lt;&lt;&lt;&lt;&lt;</c>, etc.).</summary>
    public bool HasUnresolvedMarkers
    {
        get
        {
            foreach (var line in ResultDocument.Lines)
            {
                // Only the opening marker is checked. A result that still holds other markers
                // without an opener counts as resolved here.
                if (line.StartsWith("<<<<<<<", StringComparison.Ordinal))
                    return true;
            }

            return false;
        }
    }

    /// <summary>Enabled whenever git can be marked resolved — unsaved edits are saved first.</summary>
    public bool CanMarkResolved => _markResolved != null;

    public bool IsResultReadOnly => _loadFailed;

    public bool CanSave => !IsLoading && !_loadFailed;

    public bool HasUnsavedEdits => ResultDocument.IsDirty;

    private bool CanExecuteSave => CanSave && HasUnsavedEdits;

    /// <summary>Fires with the conflict index the view should bring into sight.</summary>
    public event EventHandler<int>? ConflictNavigationRequested;

    /// <summary>Fires after the merged file was successfully written to disk.</summary>
    public event EventHandler? Saved;

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        ErrorMessage = null;
        StatusText = null;
        _loadFailed = false;
        // Default to the conflict-only view. The base pane is opt-in via “Show base”.
        ShowBase = false;
        try
        {
            var plan = await LoadPlanAsync(cancellationToken);
            ApplyLoadedPlan(plan);
        }
        catch (OperationCanceledException)
        {
            // cancelled; do not mark as load failure
        }
        catch (Exception exception)
        {
            _loadFailed = true;
            // Encoding failures get a localized message. Any other error shows its own message.
            ErrorMessage = exception is TextEncodingException
                ? _localization.Get("MergeEditorEncodingNotSupported")
                : exception.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Reads the three sides and builds the merge plan.</summary>
    public async Task<MergePlanResult> LoadPlanAsync(CancellationToken cancellationToken)
    {
        ConflictSides sides;
        using (MergeOpenTiming.Segment("tool-merge-read-sides"))
            sides = await _dataSource.LoadAsync(cancellationToken);
        using (MergeOpenTiming.Segment("tool-merge-file"))
            return await _mergePlan.MergeAsync(sides.BaseText, sides.OursText, sides.TheirsText, cancellationToken);
    }

    /// <summary>Applies an already-computed plan without blocking the UI thread.</summary>
    public void ApplyLoadedPlan(MergePlanResult plan)
    {
        if (!plan.Succeeded)
        {
            _loadFailed = true;
            ErrorMessage = plan.ErrorMessage ?? _localization.Get("MergeEditorLoadFailed");
            return;
        }

        var document = plan.Document!;
        // The loaded text is applied outside undo recording, and MarkSaved follows, so the freshly
        // loaded file is neither undoable nor counted as an unsaved edit.
        ResultDocument.ApplyWithoutRecording(() =>
        {
            ResultDocument.ReplaceAll(JoinLines(document.Lines));
        });
        ResultDocument.MarkSaved();

        _lastDocument = document;
        _conflicts.Clear();
        _resultSpans.Clear();
        foreach (var conflict in document.Conflicts)
            _conflicts.Add(conflict);
        // Span i is found by locating the i-th conflict-opener line in the joined result. This
        // assumes the document's conflicts appear in the same order as its opener markers. With no
        // opener for an index, the span is (0, 0).
        for (var i = 0; i < _conflicts.Count; i++)
        {
            var region = FindConflictRegion(ResultDocument.Lines, i);
            if (region is { } span)
                _resultSpans.Add((span.Start, span.End - span.Start + 1));
            else
                _resultSpans.Add((0, 0));
        }

        BuildInitialPanes(document, currentIndex: 0);
        RebuildResultSession();
        OnPropertyChanged(nameof(MergeEditorCountText));
        OnPropertyChanged(nameof(HasConflicts));
        OnPropertyChanged(nameof(CanSave));

        if (_conflicts.Count > 0)
        {
            CurrentConflictIndex = 0;
            OnPropertyChanged(nameof(MergeEditorCountText));
        }

        StatusText = _conflicts.Count == 0 ? _localization.Get("MergeEditorNoConflicts") : null;
    }

    /// <summary>
    /// Lines are joined with "\n". Saving writes ToText("\n"), so the saved file uses the same
    /// separator.
    /// </summary>
    private static string JoinLines(ImmutableArray<string> lines)
        => string.Join("\n", lines);

    /// <summary>
    /// Builds the per-source pane collections from the merge document's per-source display
    /// model. After an Accept, only the row highlighting changes, so later updates just
    /// re-paint the Kind values in place, no row rebuild.
    /// </summary>
    private void BuildInitialPanes(MergeDocument document, int currentIndex)
    {
        OursRows.Clear();
        BaseRows.Clear();
        TheirsRows.Clear();

        _sideRows = MergeSideAlignment.Project(document);
        _conflictFirstRow = BuildFirstRowLookup(_sideRows, _conflicts.Count);

        foreach (var side in _sideRows)
        {
            var isCurrent = side.ConflictIndex == currentIndex;
            OursRows.Add(ToPaneRow(side.OursText, side.OursLine, PaneKind(side.Kind, isCurrent, MergeEditorPaneRowKind.Ours), side.ConflictIndex));
            TheirsRows.Add(ToPaneRow(side.TheirsText, side.TheirsLine, PaneKind(side.Kind, isCurrent, MergeEditorPaneRowKind.Theirs), side.ConflictIndex));
            if (ShowBase)
                BaseRows.Add(ToPaneRow(side.BaseText, side.BaseLine, PaneKind(side.Kind, isCurrent, MergeEditorPaneRowKind.Base), side.ConflictIndex));
        }

        RebuildReadOnlySessions();
    }

    private static int[] BuildFirstRowLookup(ImmutableArray<MergeSideRow> rows, int conflictCount)
    {
        // -1 marks a conflict that has no row in the side projection. ViewLineForConflict turns
        // that value into null.
        var firstRows = new int[conflictCount];
        for (var i = 0; i < firstRows.Length; i++)
            firstRows[i] = -1;
        for (var row = 0; row < rows.Length; row++)
        {
            var conflictIndex = rows[row].ConflictIndex;
            // Only the first row of each conflict is stored. Later rows of the same conflict are
            // ignored.
            if (conflictIndex.HasValue && firstRows[conflictIndex.Value] == -1)
                firstRows[conflictIndex.Value] = row;
        }
        return firstRows;
    }

    /// <summary>
    /// Cheap flag-only update for the three source panes. The row set and order stay put —
    /// only the Kind flag on rows whose current-conflict status just changed is replaced.
    /// The Result pane (the edited document) is updated independently by <see cref="Resolve"/>.
    /// </summary>
    private void ApplyCurrentConflictHighlight(int newIndex)
    {
        for (var i = 0; i < _sideRows.Length; i++)
        {
            var side = _sideRows[i];
            var isCurrent = side.ConflictIndex == newIndex;
            var newOursKind = PaneKind(side.Kind, isCurrent, MergeEditorPaneRowKind.Ours);
            // Only rows whose kind actually changes are replaced. This keeps collection change
            // notifications to the rows entering or leaving the current conflict. The with
            // expression is needed because the rows are replaced rather than mutated.
            if (OursRows[i].Kind != newOursKind)
                OursRows[i] = OursRows[i] with { Kind = newOursKind };
            var newTheirsKind = PaneKind(side.Kind, isCurrent, MergeEditorPaneRowKind.Theirs);
            if (TheirsRows[i].Kind != newTheirsKind)
                TheirsRows[i] = TheirsRows[i] with { Kind = newTheirsKind };
            // The row count is checked because BaseRows is empty while the base pane is hidden,
            // and it is filled only when ShowBase is turned on.
            if (ShowBase && i < BaseRows.Count)
            {
                var newBaseKind = PaneKind(side.Kind, isCurrent, MergeEditorPaneRowKind.Base);
                if (BaseRows[i].Kind != newBaseKind)
                    BaseRows[i] = BaseRows[i] with { Kind = newBaseKind };
            }
        }

        // Refresh the read-only mirrors so their row highlights track the Kind flag updates above.
        RebuildReadOnlySessions();
    }

    private static MergeEditorPaneRowKind PaneKind(MergeSideRowKind kind, bool isCurrent, MergeEditorPaneRowKind sideKind)
    {
        // Rows outside any conflict are never highlighted, whichever conflict is current.
        if (kind == MergeSideRowKind.Context)
            return MergeEditorPaneRowKind.Normal;
        return isCurrent ? MergeEditorPaneRowKind.CurrentConflict : sideKind;
    }

    private static MergeEditorPaneRow ToPaneRow(string? text, int? lineNumber, MergeEditorPaneRowKind kind, int? conflictIndex)
    {
        // A side with no text at this row becomes a spacer with line number 0, so all three panes
        // keep the same row count and stay aligned.
        if (text is null)
            return new MergeEditorPaneRow(0, string.Empty, kind, conflictIndex, true);
        return new MergeEditorPaneRow(lineNumber ?? 0, text, kind, conflictIndex, false);
    }

    private void RebuildReadOnlySessions()
    {
        OursSession = BuildReadOnlySession(OursRows);
        TheirsSession = BuildReadOnlySession(TheirsRows);
        OursSelection = OursSession is null ? null : new AlignedSelection(OursSession);
        TheirsSelection = TheirsSession is null ? null : new AlignedSelection(TheirsSession);
        if (ShowBase)
        {
            BaseSession = BuildReadOnlySession(BaseRows);
            BaseSelection = BaseSession is null ? null : new AlignedSelection(BaseSession);
        }
        else
        {
            BaseSession = null;
            BaseSelection = null;
        }
        NotifySessionPropertiesChanged();
    }

    // Rebuild the Result DiffEditSession when the assembled document is replaced in
    // ApplyLoadedPlan(); resolve clicks reuse it.
    private void RebuildResultSession()
    {
        ResultSession = DiffEditSession.CreateFromExistingLeftDocument(ResultDocument);
        // A hand edit in the Result pane comes through the session, once per finished edit.
        ResultSession.Changed += (_, _) => ShiftSpansForEdit();
        _resultLinesBefore = ResultDocument.Lines.ToList();
        ResultSelection = new AlignedSelection(ResultSession);
        OnPropertyChanged(nameof(ResultSession));
        OnPropertyChanged(nameof(ResultSelection));
    }

    private static DiffEditSession BuildReadOnlySession(ObservableCollection<MergeEditorPaneRow> rows)
    {
        if (rows.Count == 0)
            return DiffEditSession.CreateFromMirrorRows(Array.Empty<string?>(), Array.Empty<DiffEditRowKind>());
        var lines = new string?[rows.Count];
        var kinds = new DiffEditRowKind[rows.Count];
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Spacer rows are passed as null lines so the mirror session can tell them apart from
            // real empty lines.
            lines[i] = row.IsSpacer ? null : row.Text;
            kinds[i] = MapPaneKind(row.Kind);
        }
        return DiffEditSession.CreateFromMirrorRows(lines, kinds);
    }

    private static DiffEditRowKind MapPaneKind(MergeEditorPaneRowKind kind) => kind switch
    {
        MergeEditorPaneRowKind.CurrentConflict => DiffEditRowKind.Conflict,
        MergeEditorPaneRowKind.Ours or MergeEditorPaneRowKind.Theirs => DiffEditRowKind.Modified,
        MergeEditorPaneRowKind.Base => DiffEditRowKind.Context,
        _ => DiffEditRowKind.Context,
    };

    private void NotifySessionPropertiesChanged()
    {
        OnPropertyChanged(nameof(OursSession));
        OnPropertyChanged(nameof(BaseSession));
        OnPropertyChanged(nameof(TheirsSession));
        OnPropertyChanged(nameof(OursSelection));
        OnPropertyChanged(nameof(BaseSelection));
        OnPropertyChanged(nameof(TheirsSelection));
    }

    [RelayCommand]
    private void GoToPreviousConflict() => NavigateTo(-1);

    [RelayCommand]
    private void GoToNextConflict() => NavigateTo(1);

    private void NavigateTo(int direction)
    {
        if (_conflicts.Count == 0)
            return;
        // Adding the count before the modulo keeps the result non-negative, so navigation wraps
        // both ways. With 3 conflicts, going back from index 0 gives (0 - 1 + 3) % 3 = 2.
        var next = (CurrentConflictIndex + direction + _conflicts.Count) % _conflicts.Count;
        CurrentConflictIndex = next;
        OnPropertyChanged(nameof(MergeEditorCountText));
        // Cheap highlight update — no pane rebuild.
        ApplyCurrentConflictHighlight(next);
        ConflictNavigationRequested?.Invoke(this, next);
    }

    public void RevealCurrentConflict()
    {
        if (_conflicts.Count == 0 || CurrentConflictIndex < 0)
            return;

        ConflictNavigationRequested?.Invoke(this, CurrentConflictIndex);
    }

    [RelayCommand]
    private void AcceptOurs() => Resolve(CurrentConflictIndex, ConflictSideChoice.Ours);

    [RelayCommand]
    private void AcceptTheirs() => Resolve(CurrentConflictIndex, ConflictSideChoice.Theirs);

    [RelayCommand]
    private void AcceptBothOursFirst() => Resolve(CurrentConflictIndex, ConflictSideChoice.BothOursFirst);

    [RelayCommand]
    private void AcceptBothTheirsFirst() => Resolve(CurrentConflictIndex, ConflictSideChoice.BothTheirsFirst);

    /// <summary>Per-block accept; the choice carries the conflict index and the side.</summary>
    [RelayCommand]
    private void ResolveBlock(ConflictBlockChoice choice) => Resolve(choice.Index, choice.Choice);

    /// <summary>Accepts ours on every conflict in one operation.</summary>
    [RelayCommand]
    private void TakeWholeOurs() => TakeWhole(ConflictSideChoice.Ours);

    /// <summary>Accepts theirs on every conflict in one operation.</summary>
    [RelayCommand]
    private void TakeWholeTheirs() => TakeWhole(ConflictSideChoice.Theirs);

    /// <summary>
    /// Replaces <paramref name="conflictIndex"/>'s span in the Result pane with the
    /// parser-stored content for the chosen side; a length-changing replacement shifts every
    /// later span by the same delta. Only the Result buffer is updated — the source panes'
    /// rows are immutable after BuildInitialPanes, so only their highlighting is refreshed.
    /// </summary>
    public void Resolve(int conflictIndex, ConflictSideChoice choice)
    {
        // Both lists are filled in step by ApplyLoadedPlan, but the second check keeps an index
        // valid for _conflicts from reading past _resultSpans if they ever differ in length.
        if (conflictIndex < 0 || conflictIndex >= _conflicts.Count)
            return;
        if (conflictIndex >= _resultSpans.Count)
            return;

        var conflict = _conflicts[conflictIndex];
        var span = _resultSpans[conflictIndex];
        var replacement = ReplacementLines(conflict, choice);
        // Returns early when the span already holds exactly the chosen lines, so a repeated click
        // pushes no undo entry and leaves the document clean. It also returns when the span no
        // longer fits inside the current document.
        if (!IsSpanInDocument(span) || SpanTextEquals(span, replacement))
            return;
        // This snapshot is a copy, taken before the replacement, so undo can restore the span
        // table even though _resultSpans is changed in place below.
        var beforeSpans = _resultSpans.ToList();
        ResultDocument.ReplaceLines(span.Start, span.Length, replacement);
        // A length change moves every later conflict. For example, a 7-line marked region (start
        // 10) replaced by 2 ours lines gives delta -5, so a later span starting at 30 moves to 25.
        var delta = replacement.Count - span.Length;
        // The accepted span keeps its start but now covers only the inserted lines. A second
        // accept on the same conflict therefore replaces just those lines, not the original
        // markers.
        _resultSpans[conflictIndex] = (span.Start, replacement.Count);
        for (var i = conflictIndex + 1; i < _resultSpans.Count; i++)
        {
            var later = _resultSpans[i];
            _resultSpans[i] = (later.Start + delta, later.Length);
        }
        _resultLinesBefore = ResultDocument.Lines.ToList();

        // Accepting also makes that conflict the current one, so a per-block accept on a
        // non-current block moves the highlight to it.
        CurrentConflictIndex = conflictIndex;
        OnPropertyChanged(nameof(MergeEditorCountText));
        ApplyCurrentConflictHighlight(CurrentConflictIndex);
        var afterSpans = _resultSpans.ToList();
        // Recorded after the document edit and span update, so the undo entry pairs this edit with
        // the before and after span tables.
        RecordAcceptUndo(conflictIndex, beforeSpans, afterSpans);
        NotifyConflictStateChanged();
    }

    /// <summary>
    /// Takes the chosen side for every conflict in one document rewrite for the entire
    /// file, so it undoes like any other accept.
    /// </summary>
    private void TakeWhole(ConflictSideChoice choice)
    {
        if (_conflicts.Count == 0)
            return;
        var beforeSpans = _resultSpans.ToList();
        // All spans must lie inside the document before any line is touched. A single stale span
        // aborts the whole operation and leaves the file unchanged.
        foreach (var span in beforeSpans)
            if (!IsSpanInDocument(span)) return;
        var lines = ResultDocument.Lines.ToList();
        var spans = beforeSpans.ToList();
        // Iterates from the last conflict to the first, so removing and inserting lines never
        // shifts the starts of conflicts not yet processed. Later spans in the copy still get the
        // delta, so the final table matches the rewritten file.
        for (var index = _conflicts.Count - 1; index >= 0; index--)
        {
            var span = beforeSpans[index];
            var replacement = ReplacementLines(_conflicts[index], choice);
            lines.RemoveRange(span.Start, span.Length);
            lines.InsertRange(span.Start, replacement);
            var delta = replacement.Count - span.Length;
            spans[index] = (span.Start, replacement.Count);
            for (var later = index + 1; later < spans.Count; later++)
            {
                var laterSpan = spans[later];
                spans[later] = (laterSpan.Start + delta, laterSpan.Length);
            }
        }

        // When every conflict already holds the chosen side, nothing is written, so no undo entry
        // is recorded and the document does not become dirty.
        if (lines.SequenceEqual(ResultDocument.Lines, StringComparer.Ordinal))
            return;
        // The whole file is replaced in one call, so one undo step reverts every conflict at once.
        ResultDocument.ReplaceLines(0, ResultDocument.LineCount, lines);
        _resultSpans = spans;
        _resultLinesBefore = ResultDocument.Lines.ToList();
        // After a whole-file accept, the highlight returns to the first conflict, and undo or redo
        // does the same.
        CurrentConflictIndex = 0;
        OnPropertyChanged(nameof(MergeEditorCountText));
        ApplyCurrentConflictHighlight(CurrentConflictIndex);
        var afterSpans = _resultSpans.ToList();
        RecordWholeFileUndo(beforeSpans, afterSpans);
        NotifyConflictStateChanged();
    }

    private static IReadOnlyList<string> ReplacementLines(MergeConflictBlock block, ConflictSideChoice choice) =>
        choice switch
        {
            ConflictSideChoice.Ours => block.OursLines,
            ConflictSideChoice.Theirs => block.TheirsLines,
            ConflictSideChoice.BothTheirsFirst =>
            [
                .. block.TheirsLines,
                .. block.OursLines,
            ],
            _ =>
            [
                .. block.OursLines,
                .. block.TheirsLines,
            ],
        };

    /// <summary>
    /// Moves the spans past a hand edit by its line delta, and widens or narrows the span that
    /// holds it, so every later accept stays on its own lines. Load, accepts and their undo set
    /// the spans themselves and take a new snapshot, so this finds no change after them.
    /// </summary>
    private void ShiftSpansForEdit()
    {
        var lines = ResultDocument.Lines;
        var before = _resultLinesBefore;
        var prefix = 0;
        while (prefix < lines.Count && prefix < before.Count && lines[prefix] == before[prefix])
            prefix++;
        var suffix = 0;
        while (suffix < lines.Count - prefix && suffix < before.Count - prefix
               && lines[lines.Count - 1 - suffix] == before[before.Count - 1 - suffix])
            suffix++;
        var editEnd = before.Count - suffix;
        var delta = lines.Count - before.Count;
        for (var i = 0; i < _resultSpans.Count; i++)
        {
            var (start, length) = _resultSpans[i];
            if (start >= editEnd)
                _resultSpans[i] = (start + delta, length);
            else if (start <= prefix && prefix < start + length && editEnd <= start + length)
                _resultSpans[i] = (start, length + delta);
        }
        _resultLinesBefore = lines.ToList();
    }

    private bool IsSpanInDocument((int Start, int Length) span)
        => span.Start >= 0 && span.Length >= 0 && span.Start + span.Length <= ResultDocument.LineCount;

    private bool SpanTextEquals((int Start, int Length) span, IReadOnlyList<string> replacement)
    {
        if (span.Length != replacement.Count || !IsSpanInDocument(span))
            return false;

        var lines = ResultDocument.Lines;
        for (var index = 0; index < replacement.Count; index++)
        {
            if (!string.Equals(lines[span.Start + index], replacement[index], StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    private void NotifyConflictStateChanged()
    {
        OnPropertyChanged(nameof(MergeEditorCountText));
        OnPropertyChanged(nameof(HasConflicts));
        OnPropertyChanged(nameof(HasUnresolvedMarkers));
        MarkResolvedCommand.NotifyCanExecuteChanged();
    }

    private void RecordAcceptUndo(int acceptedIndex, List<(int Start, int Length)> beforeSpans, List<(int Start, int Length)> afterSpans)
    {
        if (ResultSession is null)
            RebuildResultSession();
        // Row identities are rebuilt after the external edit without flagging the document dirty a
        // second time. The document's own change already did that.
        ResultSession!.RebuildLeftIdentityRows();
        // The undo and redo callbacks drive ResultDocument's own history and then restore the
        // matching span table. The two must stay in step, or later accepts will hit the wrong
        // lines.
        ResultSession.PushExternal(
            () => ApplyAcceptHistory(acceptedIndex, beforeSpans, afterSpans, redo: false),
            () => ApplyAcceptHistory(acceptedIndex, beforeSpans, afterSpans, redo: true));
    }

    private void RecordWholeFileUndo(List<(int Start, int Length)> beforeSpans, List<(int Start, int Length)> afterSpans)
    {
        if (ResultSession is null)
            RebuildResultSession();
        ResultSession!.RebuildLeftIdentityRows();
        ResultSession.PushExternal(
            () => ApplyWholeFileHistory(beforeSpans, afterSpans, redo: false),
            () => ApplyWholeFileHistory(beforeSpans, afterSpans, redo: true));
    }

    private void ApplyWholeFileHistory(List<(int Start, int Length)> beforeSpans, List<(int Start, int Length)> afterSpans, bool redo)
    {
        if (redo)
        {
            ResultDocument.Redo();
            // The stored lists are copied again, because the same closure may run many times
            // through repeated undo and redo. Mutating _resultSpans afterwards must not corrupt
            // the snapshot.
            _resultSpans = afterSpans.ToList();
            CurrentConflictIndex = 0;
        }
        else
        {
            ResultDocument.Undo();
            _resultSpans = beforeSpans.ToList();
            CurrentConflictIndex = 0;
        }

        _resultLinesBefore = ResultDocument.Lines.ToList();
        ApplyCurrentConflictHighlight(CurrentConflictIndex);
        ResultSession?.RebuildLeftIdentityRows();
        OnPropertyChanged(nameof(MergeEditorCountText));
        NotifyConflictStateChanged();
        ConflictNavigationRequested?.Invoke(this, CurrentConflictIndex);
    }

    private void ApplyAcceptHistory(int acceptedIndex, List<(int Start, int Length)> beforeSpans, List<(int Start, int Length)> afterSpans, bool redo)
    {
        if (redo)
        {
            ResultDocument.Redo();
            // As with the whole-file history, a fresh copy is made so later accepts cannot alter
            // the captured afterSpans.
            _resultSpans = afterSpans.ToList();
            CurrentConflictIndex = acceptedIndex;
        }
        else
        {
            ResultDocument.Undo();
            _resultSpans = beforeSpans.ToList();
            CurrentConflictIndex = acceptedIndex;
        }

        _resultLinesBefore = ResultDocument.Lines.ToList();
        ApplyCurrentConflictHighlight(CurrentConflictIndex);
        ResultSession?.RebuildLeftIdentityRows();
        OnPropertyChanged(nameof(MergeEditorCountText));
        NotifyConflictStateChanged();
        ConflictNavigationRequested?.Invoke(this, CurrentConflictIndex);
    }

    /// <summary>View line (in the source panes) where <paramref name="conflictIndex"/>'s block starts.</summary>
    public int? ViewLineForConflict(int conflictIndex)
    {
        // This reads the lookup built at load time. Indices outside it, and conflicts without
        // rows, give null.
        if (conflictIndex < 0 || conflictIndex >= _conflictFirstRow.Length)
            return null;
        var row = _conflictFirstRow[conflictIndex];
        return row < 0 ? null : row;
    }

    /// <summary>View line of the block's first row, from the given pane's own rows.</summary>
    public static int? ViewLineForConflict(
        System.Collections.ObjectModel.ObservableCollection<MergeEditorPaneRow> rows,
        int conflictIndex)
    {
        // This scans the given pane's own rows, so it works for any pane whose rows carry conflict
        // indices. It returns null when the conflict has no row.
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].ConflictIndex == conflictIndex)
                return i;
        }
        return null;
    }

    /// <summary>Start line of conflict <paramref name="conflictIndex"/> in the Result document.</summary>
    public int? ResultStartLineForConflict(int conflictIndex)
    {
        if (conflictIndex < 0 || conflictIndex >= _resultSpans.Count)
            return null;
        return _resultSpans[conflictIndex].Start;
    }

    /// <summary>
    /// Finds the <c>(startLine, endLine)</c> (inclusive, 0-based) of the Result lines in conflict
    /// <paramref name="conflictIndex"/>'s region: from its <c>&lt;&lt;&lt;&lt;&lt;&lt;&lt;</c> marker
    /// line to the next <c>&gt;&gt;&gt;&gt;&gt;&gt;&gt;</c> marker line (or the last line if there is
    /// none). Returns null if no opener for this index is present.
    /// </summary>
    private static (int Start, int End)? FindConflictRegion(IReadOnlyList<string> lines, int conflictIndex)
    {
        // seen counts opener lines before the wanted one. Only the opener whose ordinal equals
        // conflictIndex starts the region.
        var seen = 0;
        var start = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].StartsWith("<<<<<<<", StringComparison.Ordinal))
            {
                if (seen == conflictIndex)
                {
                    start = i;
                    break;
                }
                seen++;
            }
        }
        if (start < 0)
            return null;
        for (var i = start; i < lines.Count; i++)
        {
            if (lines[i].StartsWith(">>>>>>>", StringComparison.Ordinal))
                return (start, i);
        }
        // A region without a closing marker runs to the last line of the document.
        return (start, lines.Count - 1);
    }

    [RelayCommand(CanExecute = nameof(CanExecuteMarkResolved))]
    private async Task MarkResolvedAsync()
    {
        var mark = _markResolved;
        if (mark is null)
            return;
        if (!CanSave)
            return;
        // Marking resolved first saves unsaved edits. When that save fails, the method returns
        // before calling the mark delegate, so the stage never records an unsaved result.
        if (HasUnsavedEdits)
        {
            IsSaving = true;
            LastSaveSucceeded = false;
            try
            {
                var text = ResultDocument.ToText("\n");
                // CancellationToken.None is passed, so a save that has started is never cancelled
                // by the editor.
                await _dataSource.SaveAsync(text, CancellationToken.None);
                ResultDocument.MarkSaved();
                StatusText = _localization.Get("MergeEditorSaved");
                LastSaveSucceeded = true;
                Saved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                StatusText = _localization.Get("MergeEditorSaveFailed") + " " + ex.Message;
                return;
            }
            finally
            {
                IsSaving = false;
                OnPropertyChanged(nameof(HasUnsavedEdits));
                OnPropertyChanged(nameof(CanSave));
                SaveCommand.NotifyCanExecuteChanged();
                MarkResolvedCommand.NotifyCanExecuteChanged();
            }

            // This is reached only when the try block completed. The check also covers a save that
            // did not set the success flag.
            if (!LastSaveSucceeded)
                return;
        }

        try
        {
            var ok = await mark();
            // A false result from the delegate is shown as a failure, in the same way as an
            // exception.
            if (!ok)
            {
                StatusText = _localization.Get("MergeEditorResolveFailed");
            }
        }
        catch (Exception ex)
        {
            StatusText = _localization.Get("MergeEditorResolveFailed") + " " + ex.Message;
        }
    }

    /// <summary>
    /// Marking resolved is disabled while a save is running, while loading or after a failed load,
    /// and while an opener marker remains in the result.
    /// </summary>
    private bool CanExecuteMarkResolved => _markResolved != null && !IsSaving && CanSave && !HasUnresolvedMarkers;

    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(HasUnsavedEdits));
        SaveCommand.NotifyCanExecuteChanged();
        MarkResolvedCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsSavingChanged(bool value)
    {
        MarkResolvedCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }

    partial void OnShowBaseChanged(bool value)
    {
        if (value)
        {
            // Build the base pane from the immutable display model in a single pass.
            BaseRows.Clear();
            // The base rows are built from _sideRows, which never changes after load, so rows keep
            // the same indices as OursRows and TheirsRows, and the current-conflict highlight is
            // carried over.
            for (var i = 0; i < _sideRows.Length; i++)
            {
                var side = _sideRows[i];
                var isCurrent = side.ConflictIndex == CurrentConflictIndex;
                BaseRows.Add(ToPaneRow(side.BaseText, side.BaseLine, PaneKind(side.Kind, isCurrent, MergeEditorPaneRowKind.Base), side.ConflictIndex));
            }
        }
        else
        {
            BaseRows.Clear();
        }
        // Keep the synced read-only sessions consistent with the pane visibility toggle.
        RebuildReadOnlySessions();
    }

    [RelayCommand(CanExecute = nameof(CanExecuteSave))]
    private async Task SaveAsync()
    {
        // The condition is checked again because the command can be invoked directly without its
        // CanExecute guard.
        if (!CanExecuteSave)
            return;

        IsSaving = true;
        LastSaveSucceeded = false;
        try
        {
            var text = ResultDocument.ToText("\n");
            await _dataSource.SaveAsync(text, CancellationToken.None);
            ResultDocument.MarkSaved();
            StatusText = _localization.Get("MergeEditorSaved");
            LastSaveSucceeded = true;
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusText = _localization.Get("MergeEditorSaveFailed") + " " + ex.Message;
        }
        finally
        {
            IsSaving = false;
            OnPropertyChanged(nameof(HasUnsavedEdits));
            OnPropertyChanged(nameof(CanSave));
            SaveCommand.NotifyCanExecuteChanged();
            MarkResolvedCommand.NotifyCanExecuteChanged();
        }
    }
}
