namespace MultiGitGui.Ui.ViewModels;

/// <summary>What one row of the diff list shows.</summary>
public enum DiffRowKind
{
    Context,
    Added,
    Removed,
    NoNewline,
    FileHeader,
    HunkHeader,
    /// <summary>A folded run of unchanged lines that can be expanded.</summary>
    ContextSkip,
    Notice,
    HunkLine,
    FilePatchLine,
}
