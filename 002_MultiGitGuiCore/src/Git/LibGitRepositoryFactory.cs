/*
 * Applies the configured Git environment settings to libgit2's process-wide config search paths
 * and remembers what was applied, so later setting changes can be detected. Initialize reads the
 * current Git options, sets the global level from a config file's directory or else from the home
 * directory, clears or redirects the system levels, and points the XDG level at a "git" subfolder.
 * Any exception in these steps becomes a returned warning instead of failing. Open does not call
 * Initialize itself, so the paths only take effect if Initialize ran earlier.
 */
using LibGit2Sharp;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Initializes LibGit2Sharp once, before any repository is opened, pointing its global search paths
/// at the directories holding the configured files. If the configuration paths change while the
/// app is running, libgit2's global state cannot be rebuilt safely, so
/// <see cref="RequiresRestartForConfigChange"/> reports it.
/// </summary>
public sealed class LibGitRepositoryFactory : ILibGitRepositoryFactory
{
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Null until Initialize completes, so RequiresRestartForConfigChange reports false before
    /// then.
    /// </summary>
    private GitEnvironmentOptions? _initializedWith;

    public LibGitRepositoryFactory(ISettingsStore settings) => _settings = settings;

    /// <summary>
    /// Uses ordinal, case-sensitive comparison of the raw values, so a change in letter case or
    /// surrounding whitespace counts as a change even though Trimmed would treat the values alike.
    /// </summary>
    public bool RequiresRestartForConfigChange =>
        _initializedWith is not null && !DescribesSameConfiguration(_initializedWith, _settings.Current.Git);

    public IReadOnlyList<string> Initialize()
    {
        GitEnvironmentOptions git = _settings.Current.Git;
        List<string> warnings = [];

        try
        {
            string? globalConfig = Trimmed(git.GlobalConfigPath);
            if (globalConfig is not null)
            {
                // libgit2 opens `.gitconfig` in the configured directory.
                string full = PathUtilities.Normalize(globalConfig);
                string? dir = Path.GetDirectoryName(full);
                string name = Path.GetFileName(full);
                if (dir is { Length: > 0 })
                {
                    // Only the directory is passed, so a custom file name is not honoured by
                    // libgit2; the warning below reports that case.
                    GlobalSettings.SetConfigSearchPaths(ConfigurationLevel.Global, dir);
                    // Both ".gitconfig" and "config" are accepted without a warning, compared
                    // case-insensitively.
                    if (!string.Equals(name, ".gitconfig", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(name, "config", StringComparison.OrdinalIgnoreCase))
                    {
                        warnings.Add($"The global Git config file is named '{name}'. History and file content are read through libgit2, which only looks for '.gitconfig' in the configured directory, so that file is used for command-line operations only.");
                    }
                }
            }
            else
            {
                // No dedicated file: the configured home directory.
                string? homeDir = Trimmed(git.HomeDirectory);
                if (homeDir is not null)
                {
                    GlobalSettings.SetConfigSearchPaths(ConfigurationLevel.Global, PathUtilities.Normalize(homeDir));
                }
            }

            if (git.IgnoreSystemConfig)
            {
                // Calling with no paths clears these levels, so no system-wide or ProgramData
                // config is read.
                GlobalSettings.SetConfigSearchPaths(ConfigurationLevel.System);
                GlobalSettings.SetConfigSearchPaths(ConfigurationLevel.ProgramData);
            }
            else
            {
                string? systemConfig = Trimmed(git.SystemConfigPath);
                if (systemConfig is not null)
                {
                    string? dir = Path.GetDirectoryName(PathUtilities.Normalize(systemConfig));
                    // A bare file name or a root path yields no directory, and the setting is then
                    // skipped without a warning.
                    if (dir is { Length: > 0 })
                    {
                        GlobalSettings.SetConfigSearchPaths(ConfigurationLevel.System, dir);
                    }
                }
            }

            // libgit2 reads the XDG location as `<dir>/git/config`, so point it at the parent.
            string? xdgHome = Trimmed(git.XdgConfigHome);
            if (xdgHome is not null)
            {
                GlobalSettings.SetConfigSearchPaths(ConfigurationLevel.Xdg,
                    Path.Combine(PathUtilities.Normalize(xdgHome), "git"));
            }
        }
        catch (Exception ex)
        {
            // Paths applied before the exception stay in effect; only the remaining steps are
            // skipped.
            warnings.Add("libgit2 configuration paths could not be applied: " + ex.Message);
        }

        // Recorded even after a failure, so a restart is reported only if the settings change
        // after this point.
        _initializedWith = git.Clone();
        return warnings;
    }

    public Repository Open(string path) => new(path);

    private static bool DescribesSameConfiguration(GitEnvironmentOptions a, GitEnvironmentOptions b) =>
        string.Equals(a.GlobalConfigPath, b.GlobalConfigPath, StringComparison.Ordinal) &&
        string.Equals(a.SystemConfigPath, b.SystemConfigPath, StringComparison.Ordinal) &&
        string.Equals(a.XdgConfigHome, b.XdgConfigHome, StringComparison.Ordinal) &&
        string.Equals(a.HomeDirectory, b.HomeDirectory, StringComparison.Ordinal) &&
        a.IgnoreSystemConfig == b.IgnoreSystemConfig;

    /// <summary>
    /// Whitespace-only values count as unset, e.g. "  " becomes null and " C:\git " becomes
    /// "C:\git".
    /// </summary>
    private static string? Trimmed(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
