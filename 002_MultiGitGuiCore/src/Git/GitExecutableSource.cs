namespace MultiGitGui.Core.Git;

/// <summary>
/// Where <see cref="GitExecutableLocator"/> found the git executable it reports.
/// </summary>
public enum GitExecutableSource
{
    NotFound,
    Configured,
    Path,
    WellKnownLocation
}
