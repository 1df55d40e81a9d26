namespace MultiGitGui.Core.Git;

/// <summary>
/// Checks for and installs the Gerrit <c>commit-msg</c> hook that adds Change-Id footers.
/// </summary>
public interface IGerritHookService
{
    /// <summary>Whether the hook file exists and whether the HEAD commit carries a Change-Id.</summary>
    Task<GerritHookInspection> InspectAsync(string repositoryPath, string? gitCommonDir, CancellationToken cancellationToken);

    /// <summary>Downloads the hook from the Gerrit server behind <paramref name="remoteUrl"/>.</summary>
    Task<GerritHookInstallResult> InstallAsync(string repositoryPath, string? gitCommonDir, string remoteUrl, CancellationToken cancellationToken);
}
