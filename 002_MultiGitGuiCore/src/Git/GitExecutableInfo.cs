namespace MultiGitGui.Core.Git;

/// <summary>
/// Describes a located Git executable. Immutable snapshot returned by
/// <see cref="GitEnvironment"/>.
/// </summary>
public sealed record GitExecutableInfo
{
    /// <summary>Absolute path to <c>git</c>, or empty when not found.</summary>
    public required string Path { get; init; }

    public required GitExecutableSource Source { get; init; }

    /// <summary>Raw text from <c>git --version</c>.</summary>
    public string? VersionText { get; init; }

    /// <summary>Parsed version.</summary>
    public Version? Version { get; init; }

    /// <summary>Result of <c>git --exec-path</c>.</summary>
    public string? ExecPath { get; init; }

    public bool IsUsable { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// NotFound returns an empty Path and a null Version, so every feature gate below reports
    /// false.
    /// </summary>
    public static GitExecutableInfo NotFound(string error) => new()
    {
        Path = string.Empty,
        Source = GitExecutableSource.NotFound,
        IsUsable = false,
        Error = error,
    };

    /*  ---- Version feature gates ---- */

    /// <summary>
    /// Whether <c>config list --show-scope --show-origin</c> and the
    /// <c>GIT_CONFIG_KEY_n/VALUE_n</c> override environment exist (2.32).
    /// </summary>
    public bool SupportsConfigEnvironmentOverrides =>
        Version is not null && Version >= new Version(2, 32);

    /// <summary>Whether <c>push --push-option</c> exists (2.10).</summary>
    public bool SupportsPushOptions => Version is not null && Version >= new Version(2, 10);

    /// <summary>Whether <c>push --force-with-lease</c> exists (1.8.5).</summary>
    public bool SupportsForceWithLease => Version is not null && Version >= new Version(1, 8, 5);

    /// <summary>
    /// Whether a POSIX shell is available alongside the executable.
    /// </summary>
    public bool HasPosixShell { get; init; }

    /// <summary>
    /// Capability snapshot derived from <see cref="Version"/>.
    /// </summary>
    public GitCapabilities Capabilities => GitCapabilities.FromVersion(Version);
}
