/*
 * Records for moving app storage between layouts: a plan that lists problems and moves, and a
 * result that reports success, messages and removed directories.
 */
using System.Collections.Generic;
using System.Linq;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Storage;

public sealed record StorageRelocationPlan(
    StorageLayout Current,
    StorageLayout Target,
    IReadOnlyList<string> Problems,
    IReadOnlyList<StorageMove> Moves)
{
    public bool IsValid => Problems.Count == 0;

    /// <summary>
    /// A change of root counts on its own: with zero moves but a different DataRoot, this is still
    /// true.
    /// </summary>
    public bool HasChanges =>
        Moves.Count > 0 || !PathUtilities.AreSame(Current.DataRoot, Target.DataRoot);

    /// <summary>
    /// Adds up the per-move estimates; an empty move list gives 0.
    /// </summary>
    public long TotalBytes => Moves.Sum(m => m.ApproximateBytes);
}

public sealed record StorageRelocationResult(
    bool Succeeded,
    IReadOnlyList<string> Messages,
    IReadOnlyList<string> RemovedDirectories);
