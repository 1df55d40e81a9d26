namespace MultiGitGui.Core.Git;

/// <summary>
/// Whether a rebase or cherry-pick is in progress, read from Git's on-disk sequencer state.
/// </summary>
public sealed record NativeRebaseState
{
    public bool IsInProgress { get; init; }

    /// <summary>Content of head-name, e.g. "refs/heads/feature/x".</summary>
    public string? HeadName { get; init; }

    /// <summary>The commit being rebased onto (the "onto" file).</summary>
    public string? Onto { get; init; }

    /// <summary>SHA of the commit where the sequence is currently stopped, if known.</summary>
    public string? StoppedSha { get; init; }

    public string? TodoText { get; init; }

    public string? DoneText { get; init; }

    public int TodoCommitCount { get; init; }

    public int DoneCommitCount { get; init; }

    /// <summary>True when stopped at an edit.</summary>
    public bool IsEditStop { get; init; }

    /// <summary>
    /// True when the last completed todo line was a <c>break</c>.
    /// </summary>
    public bool LastDoneIsBreak { get; init; }

    public static NativeRebaseState None { get; } = new();

    /// <summary>
    /// Reads the rebase state from a git directory. Returns <see cref="None"/> when no rebase
    /// or cherry-pick is in progress. Read-only.
    /// </summary>
    public static NativeRebaseState Read(string gitDir)
    {
        if (string.IsNullOrWhiteSpace(gitDir))
        {
            return None;
        }

        string merge = Path.Combine(gitDir, "rebase-merge");
        string apply = Path.Combine(gitDir, "rebase-apply");

        // rebase-merge wins when both directories exist.
        string? sequencer = Directory.Exists(merge) ? merge : Directory.Exists(apply) ? apply : null;
        if (sequencer is null)
        {
            // A single cherry-pick writes no rebase directory; CHERRY_PICK_HEAD is its marker.
            string pickMarker = Path.Combine(gitDir, "CHERRY_PICK_HEAD");
            if (File.Exists(pickMarker))
            {
                return new NativeRebaseState { IsInProgress = true, StoppedSha = ReadOptional(pickMarker)?.Trim() };
            }

            return None;
        }

        // A "git am" session also uses rebase-apply/ but has no git-rebase-todo; the
        // "applying" marker identifies it.
        if (!Directory.Exists(merge) && File.Exists(Path.Combine(apply, "applying")))
        {
            return new NativeRebaseState { IsInProgress = true };
        }

        string? todoText = ReadOptional(Path.Combine(sequencer, "git-rebase-todo"));
        string? doneText = ReadOptional(Path.Combine(sequencer, "done"));

        RebaseTodoDocument? todo = todoText is null ? null : RebaseTodoDocument.Parse(todoText);
        return new NativeRebaseState
        {
            IsInProgress = true,
            HeadName = ReadOptional(Path.Combine(sequencer, "head-name"))?.Trim(),
            Onto = ReadOptional(Path.Combine(sequencer, "onto"))?.Trim(),
            StoppedSha = ReadOptional(Path.Combine(sequencer, "stopped-sha"))?.Trim(),
            TodoText = todoText,
            DoneText = doneText,
            // Merge lines count as commits too.
            TodoCommitCount = CountCommits(todo),
            DoneCommitCount = doneText is null ? 0 : CountCommits(RebaseTodoDocument.Parse(doneText)),
            IsEditStop = File.Exists(Path.Combine(sequencer, "amend")),
            LastDoneIsBreak = IsLastDoneBreak(doneText)
        };
    }

    private static bool IsLastDoneBreak(string? doneText)
    {
        if (string.IsNullOrEmpty(doneText))
        {
            return false;
        }

        RebaseTodoDocument document = RebaseTodoDocument.Parse(doneText);
        // Scans from the end, skipping comments and blank lines, so trailing comments do not hide
        // a final break.
        for (int i = document.Lines.Count - 1; i >= 0; i--)
        {
            RebaseTodoLine line = document.Lines[i];
            if (!line.IsComment && !line.IsBlank)
            {
                return line.Action == RebaseTodoAction.Break;
            }
        }

        return false;
    }

    private static int CountCommits(RebaseTodoDocument? document) =>
        document?.Lines.Count(line => RebaseTodoDocument.IsCommitAction(line.Action)
            || line.Action == RebaseTodoAction.Merge) ?? 0;

    private static string? ReadOptional(string path)
    {
        try
        {
            // A file deleted between the check and the read throws IOException, which also returns
            // null.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
