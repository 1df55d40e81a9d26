using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

/// <summary>
/// The git command line that continues, aborts, skips or quits an interrupted sequencer
/// operation, and which operation a repository's interrupt state calls for.
/// </summary>
public static class SequencerCommand
{
    /// <summary>The verb and its flag, e.g. <c>cherry-pick --continue</c>.</summary>
    public static IReadOnlyList<string> Arguments(SequencerOperation operation, SequencerAction action)
    {
        var verb = operation switch
        {
            SequencerOperation.Merge => "merge",
            SequencerOperation.Rebase => "rebase",
            SequencerOperation.CherryPick => "cherry-pick",
            SequencerOperation.Revert => "revert",
            SequencerOperation.ApplyMailbox => "am",
            _ => throw new ArgumentOutOfRangeException(nameof(operation), operation, null)
        };
        var flag = action switch
        {
            SequencerAction.Continue => "--continue",
            SequencerAction.Abort => "--abort",
            SequencerAction.Skip => "--skip",
            SequencerAction.Quit => "--quit",
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
        };
        return [verb, flag];
    }

    /// <summary>
    /// The operation to drive for an interrupt state, or null when none is in progress (or only
    /// a bisect, which has no sequencer). A rebase wins over the merge or pick it may have
    /// stopped in.
    /// </summary>
    public static SequencerOperation? Map(RepositoryInterruptState state)
    {
        if (state.HasFlag(RepositoryInterruptState.Rebase)) return SequencerOperation.Rebase;
        if (state.HasFlag(RepositoryInterruptState.ApplyMailbox)) return SequencerOperation.ApplyMailbox;
        if (state.HasFlag(RepositoryInterruptState.CherryPick)) return SequencerOperation.CherryPick;
        if (state.HasFlag(RepositoryInterruptState.Revert)) return SequencerOperation.Revert;
        if (state.HasFlag(RepositoryInterruptState.Merge)) return SequencerOperation.Merge;
        return null;
    }
}
