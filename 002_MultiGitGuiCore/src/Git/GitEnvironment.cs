/*
 * Builds the environment that git child processes run with and tracks which git executable is in
 * use. Build turns GitEnvironmentOptions into a name-to-value map, where null entries mark
 * variables to clear. RefreshAsync locates git from the current settings, stores the result and
 * the attempt log under a lock, and then raises ExecutableChanged. ValidateAsync checks candidate
 * options without changing the stored executable. Settings are read again on each call, so
 * timeouts and environment always reflect the latest saved values.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Process-wide Git environment.
/// </summary>
public sealed class GitEnvironment : IGitEnvironment
{
    /// <summary>Isolation variables cleared for every child process.</summary>
    private static readonly string[] RepositoryScopedVariables =
    [
        "GIT_DIR", "GIT_COMMON_DIR", "GIT_WORK_TREE", "GIT_INDEX_FILE", "GIT_INDEX_VERSION",
        "GIT_OBJECT_DIRECTORY", "GIT_ALTERNATE_OBJECT_DIRECTORIES", "GIT_NAMESPACE",
        "GIT_GRAFT_FILE", "GIT_PREFIX", "GIT_SUPER_PREFIX", "GIT_CEILING_DIRECTORIES",
        "GIT_DISCOVERY_ACROSS_FILESYSTEM", "GIT_REFLOG_ACTION", "GIT_AUTHOR_NAME",
        "GIT_AUTHOR_EMAIL", "GIT_AUTHOR_DATE", "GIT_COMMITTER_NAME", "GIT_COMMITTER_EMAIL",
        "GIT_COMMITTER_DATE", "GIT_EXTERNAL_DIFF", "GIT_MERGE_AUTOEDIT", "GIT_CONFIG",
        "GIT_CONFIG_COUNT", "GIT_CONFIG_PARAMETERS", "GIT_TRACE", "GIT_TRACE2",
        "GIT_TRACE2_EVENT", "GIT_TRACE_PACKET",
    ];

    /// <summary>
    /// Read through Current on each use, so changed settings apply without recreating this service.
    /// </summary>
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Guards _executable and _attempts, which RefreshAsync writes together.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Reports a not-usable, not-found state until RefreshAsync first completes.
    /// </summary>
    private GitExecutableInfo _executable = GitExecutableInfo.NotFound("Git has not been located yet.");
    private IReadOnlyList<string> _attempts = Array.Empty<string>();

    public GitEnvironment(ISettingsStore settings)
    {
        _settings = settings;
    }

    public GitExecutableInfo Executable
    {
        get
        {
            lock (_gate)
            {
                return _executable;
            }
        }
    }

    public IReadOnlyList<string> ResolutionAttempts
    {
        get
        {
            lock (_gate)
            {
                return _attempts;
            }
        }
    }

    public event EventHandler<GitExecutableInfo>? ExecutableChanged;

    /// <summary>
    /// For example, LocalTimeoutSeconds of 30 gives a 30-second TimeSpan.
    /// </summary>
    public TimeSpan LocalTimeout => TimeSpan.FromSeconds(_settings.Current.Git.LocalTimeoutSeconds);

    public TimeSpan NetworkTimeout => TimeSpan.FromSeconds(_settings.Current.Git.NetworkTimeoutSeconds);

    public IReadOnlyDictionary<string, string> BuildEnvironment() => Build(_settings.Current.Git);

    public async Task<GitExecutableInfo> RefreshAsync(CancellationToken cancellationToken)
    {
        var options = _settings.Current.Git;
        var env = Build(options);
        var (executable, attempts) = await GitExecutableLocator.LocateAsync(options.ExecutablePath, env, cancellationToken);
        // Only the assignment is locked; the event below fires after _gate is released, so
        // handlers never run while holding it.
        lock (_gate)
        {
            _executable = executable;
            _attempts = attempts;
        }
        ExecutableChanged?.Invoke(this, executable);
        return executable;
    }

    public Task<GitExecutableInfo> ValidateAsync(GitEnvironmentOptions options, CancellationToken cancellationToken)
    {
        // A configured path is trimmed, home-expanded and probed on its own, with no fallback
        // search.
        if (!string.IsNullOrWhiteSpace(options.ExecutablePath))
        {
            return GitExecutableLocator.ProbeAsync(
                PathUtilities.ExpandHome(options.ExecutablePath!.Trim()),
                GitExecutableSource.Configured,
                Build(options),
                cancellationToken);
        }

        // Without a configured path, a full search runs and its attempt list is discarded, leaving
        // stored state untouched.
        return LocateWithoutAdoptingAsync(options, cancellationToken);
    }

    private static async Task<GitExecutableInfo> LocateWithoutAdoptingAsync(GitEnvironmentOptions options, CancellationToken cancellationToken)
    {
        var (executable, _) = await GitExecutableLocator.LocateAsync(null, Build(options), cancellationToken);
        return executable;
    }

    internal static Dictionary<string, string?> Build(GitEnvironmentOptions options)
    {
        // Ordinal comparison makes keys case-sensitive, so "Path" and "PATH" would be separate
        // entries.
        Dictionary<string, string?> env = new(StringComparer.Ordinal);

        // Cleared first, so later steps, including ExtraEnvironment, can still give these
        // variables a value.
        foreach (var variable in RepositoryScopedVariables)
        {
            env[variable] = null;
        }

        // A "cat" pager and "false" editors keep git from waiting on interactive programs; any
        // step that needs an editor fails instead of blocking.
        env["GIT_PAGER"] = "cat";
        env["PAGER"] = "cat";
        env["GIT_EDITOR"] = "false";
        env["GIT_SEQUENCE_EDITOR"] = "false";
        env["GIT_TERMINAL_PROMPT"] = options.AllowTerminalPrompt ? "1" : "0";

        if (Trimmed(options.HomeDirectory) is { } home)
        {
            var normalized = PathUtilities.Normalize(home);
            env["HOME"] = normalized;
            // On Windows, USERPROFILE gets the same home and HOMEDRIVE/HOMEPATH are cleared, so no
            // home variable points elsewhere.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                env["USERPROFILE"] = normalized;
                env["HOMEDRIVE"] = null;
                env["HOMEPATH"] = null;
            }
        }

        if (Trimmed(options.GlobalConfigPath) is { } global)
        {
            env["GIT_CONFIG_GLOBAL"] = PathUtilities.Normalize(global);
        }

        // With IgnoreSystemConfig set, SystemConfigPath is ignored and any system config path is
        // cleared.
        if (options.IgnoreSystemConfig)
        {
            env["GIT_CONFIG_NOSYSTEM"] = "1";
            env["GIT_CONFIG_SYSTEM"] = null;
        }
        else
        {
            // Set to null so the variable is cleared rather than simply absent.
            env["GIT_CONFIG_NOSYSTEM"] = null;
            if (Trimmed(options.SystemConfigPath) is { } system)
            {
                env["GIT_CONFIG_SYSTEM"] = PathUtilities.Normalize(system);
            }
        }

        if (Trimmed(options.XdgConfigHome) is { } xdg)
        {
            env["XDG_CONFIG_HOME"] = PathUtilities.Normalize(xdg);
        }

        if (Trimmed(options.ExecPath) is { } execPath)
        {
            env["GIT_EXEC_PATH"] = PathUtilities.Normalize(execPath);
        }

        if (Trimmed(options.SshCommand) is { } ssh)
        {
            // Trimmed but not normalized, because this is a command line rather than a path.
            env["GIT_SSH_COMMAND"] = ssh;
        }

        // Applied last, so entries override everything above. Keys are trimmed and blank keys
        // skipped; values pass through unchanged, and a null value clears. For example, "
        // GIT_PAGER " = "less" replaces "cat".
        foreach (var (key, value) in options.ExtraEnvironment)
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                env[key.Trim()] = value;
            }
        }

        return env;
    }

    /// <summary>
    /// Returns null for null or whitespace input, otherwise the trimmed text: "  ~/cfg " becomes
    /// "~/cfg".
    /// </summary>
    private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Describes every environment value the service would set, leaving out cleared
    /// and repository-scoped variables, sorted by name.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Describe(GitEnvironmentOptions options)
    {
        var env = Build(options);
        var list = new List<KeyValuePair<string, string>>();
        foreach (var (key, value) in env)
        {
            // A repository-scoped name is hidden even when ExtraEnvironment gave it a value.
            if (value is null || RepositoryScopedVariables.Contains(key, StringComparer.Ordinal))
            {
                continue;
            }
            list.Add(new KeyValuePair<string, string>(key, value));
        }
        // Ordinal order puts uppercase names before lowercase ones.
        list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return list;
    }
}
