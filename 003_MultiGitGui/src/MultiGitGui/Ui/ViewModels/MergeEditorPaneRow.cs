namespace MultiGitGui.Ui.ViewModels;

/// <summary>
/// One row of a merge editor source pane. Spacer rows stand where a side has no line, so the panes
/// keep the same row count and stay aligned.
/// </summary>
public sealed record MergeEditorPaneRow(
    int LineNumber,
    string Text,
    MergeEditorPaneRowKind Kind,
    int? ConflictIndex,
    bool IsSpacer);

/// <summary>Highlight of a pane row: outside any conflict, a conflict's side, or the current conflict.</summary>
public enum MergeEditorPaneRowKind
{
    Normal,
    Base,
    Ours,
    Theirs,
    CurrentConflict,
}

/// <summary>Which side (or both, in which order) replaces a conflict block in the result.</summary>
public enum ConflictSideChoice
{
    Ours,
    Theirs,
    BothOursFirst,
    BothTheirsFirst,
}

/// <summary>A per-block accept: the conflict's index and the chosen side.</summary>
public sealed record ConflictBlockChoice(int Index, ConflictSideChoice Choice);
