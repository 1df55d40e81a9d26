namespace MultiGitGui.Core.Git;

/// <summary>
/// Progress snapshot of the workbench replay loop.
/// NextIndex is the zero-based index of the next entry to replay, 0..Total.
/// </summary>
public sealed record RebaseReplayProgress(int NextIndex, int Total, string CurrentSha);
