using MultiGitGui.Core.DiffTool;
using MultiGitGui.Core.Git;

namespace MultiGitGui.DiffTool;

/// <summary>
/// Resolves the git executable once per process and caches the result.
/// </summary>
internal static class DiffToolGitExecutable
{
    private static string? _presetPath;
    private static readonly Lazy<Task<string>> CachedPath = new(ResolveAsync);

    /// <summary>
    /// Registers an explicit git executable supplied by the parent process (<c>--git</c>).
    /// Must run before first <see cref="GetPathAsync"/> so diff startup does not re-locate.
    /// </summary>
    public static void SetPresetPath(string executablePath)
    {
        _presetPath = executablePath;
    }

    public static Task<string> GetPathAsync() => CachedPath.Value;

    /// <summary>
    /// Synchronous accessor for code paths that require a path string immediately.
    /// Returns the preset path when available, otherwise blocks on the async resolver.
    /// Callers that already hold an async context should prefer <see cref="GetPathAsync"/>.
    /// </summary>
    public static string GetPathOrDefault()
    {
        // Before the cache exists this resolves without filling it, so a preset set later still
        // wins for GetPathAsync.
        if (!CachedPath.IsValueCreated)
        {
            return ResolveAsync().GetAwaiter().GetResult();
        }

        return CachedPath.Value.GetAwaiter().GetResult();
    }

    private static async Task<string> ResolveAsync()
    {
        // A preset path is returned as given, without checking that it exists.
        if (!string.IsNullOrWhiteSpace(_presetPath))
        {
            MergeOpenTiming.Log("tool-locate-git-skipped-preset");
            return _presetPath!;
        }

        GitExecutableInfo info;
        using (MergeOpenTiming.Segment("tool-locate-git"))
        {
            info = await GitExecutableLocator.LocateFromDefaultsAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // Falls back to bare "git" so the system PATH is used when no usable install is found.
        return info.IsUsable ? info.Path : "git";
    }
}
