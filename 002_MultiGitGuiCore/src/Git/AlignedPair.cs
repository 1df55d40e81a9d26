namespace MultiGitGui.Core.Git;

/// <summary>
/// One side-by-side row from <see cref="SideBySideAligner"/>: indices into the removed and added
/// runs, -1 where that side has no line.
/// </summary>
public readonly record struct AlignedPair(int RemovedIndex, int AddedIndex);
