namespace MultiGitGui.Core.Git;

/// <summary>
/// Locations of an interactive-rebase session. The session directory lives inside the
/// Git directory and holds the session state, the backup directory and the todo files.
/// </summary>
public sealed record RebaseSessionPaths(string GitDir, string SessionDirectory)
{
    public const string RelativeGitPath = "multigitgui/rebase-session";

    public string SessionJson => Path.Combine(SessionDirectory, "session.json");
    public string BackupDirectory => Path.Combine(SessionDirectory, "backup");

    public string CapturedTodo => Path.Combine(SessionDirectory, RebaseSessionEditor.CapturedTodoFileName);
    public string TransformedTodo => Path.Combine(SessionDirectory, RebaseSessionEditor.TransformedTodoFileName);
}

public static class RebaseSessionLocator
{
    /// <summary>
    /// Fails with an error message, not an exception, when either path normalizes to empty or the
    /// session path lies outside the Git directory.
    /// </summary>
    public static bool TryCreate(string gitDir, string sessionPath, out RebaseSessionPaths? paths, out string? error)
    {
        paths = null;
        error = null;
        var normalizedGitDir = PathUtilities.Normalize(gitDir);
        var normalizedSession = PathUtilities.Normalize(sessionPath);
        if (normalizedGitDir.Length == 0 || normalizedSession.Length == 0)
        {
            error = "Could not resolve the Git directory for the rebase session.";
            return false;
        }

        if (!PathUtilities.IsInside(normalizedGitDir, normalizedSession))
        {
            error = "The rebase session path is outside the Git directory.";
            return false;
        }

        paths = new RebaseSessionPaths(normalizedGitDir, normalizedSession);
        return true;
    }

    /// <summary>
    /// Resolves <paramref name="path"/> against <paramref name="workingDirectory"/>. Rooted
    /// paths are only normalized; a blank path yields an empty string.
    /// </summary>
    public static string MakeAbsolute(string path, string workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        if (Path.IsPathRooted(path))
        {
            return PathUtilities.Normalize(path);
        }

        return PathUtilities.Normalize(Path.GetFullPath(Path.Combine(workingDirectory, path)));
    }
}

public static class RebaseSessionPhaseMapper
{
    /// <summary>
    /// Maps a native rebase snapshot to the workbench phase. <paramref name="isDirty"/> and
    /// <paramref name="lastFailed"/> are causal tie-breakers for the one case where native
    /// state alone cannot distinguish a true "Git stopped at an empty picked commit" pause
    /// from a run that failed for an unrelated reason.
    /// </summary>
    public static RebaseSessionPhase ForInProgress(
        NativeRebaseState native,
        bool sessionValid,
        bool hasConflicts,
        bool isDirty,
        bool lastFailed,
        bool canceled)
    {
        // Order matters: an invalid session wins over everything, and an edit stop is reported
        // even if conflicts are present.
        if (!sessionValid)
        {
            return RebaseSessionPhase.Degraded;
        }

        if (native.IsEditStop)
        {
            return RebaseSessionPhase.EditStop;
        }

        if (hasConflicts)
        {
            return RebaseSessionPhase.ConflictStop;
        }

        // Cancellation and a break step are reported as errors before the empty-stop check, so
        // neither is taken for an empty commit pause.
        if (canceled)
        {
            return RebaseSessionPhase.ErrorStop;
        }

        if (native.LastDoneIsBreak)
        {
            return RebaseSessionPhase.ErrorStop;
        }

        if (IsEmptyStop(native, isDirty, lastFailed))
        {
            return RebaseSessionPhase.EmptyStop;
        }

        // If the last run did not fail and nothing else matched, the rebase is treated as still
        // running rather than stopped.
        if (!lastFailed)
        {
            // Git may leave the operation in progress transiently while it prepares the
            // next pick.
            return RebaseSessionPhase.Running;
        }

        return RebaseSessionPhase.ErrorStop;
    }

    /// <summary>
    /// An empty stop is an in-progress rebase that is not at an edit or break step, whose last
    /// run failed with a clean working tree while a stopped commit is recorded. Shared with the
    /// empty-stop skip gate so both agree on what an empty stop is.
    /// </summary>
    public static bool IsEmptyStop(NativeRebaseState native, bool isDirty, bool lastFailed)
        => native.IsInProgress
           && !native.IsEditStop
           && !native.LastDoneIsBreak
           && lastFailed
           && !isDirty
           && !string.IsNullOrEmpty(native.StoppedSha);
}
