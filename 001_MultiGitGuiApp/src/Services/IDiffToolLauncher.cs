namespace MultiGitGui.App.Services;

/// <summary>
/// Opens the separate diff tool. Each launch returns null when the tool started, otherwise a
/// localized message.
/// </summary>
public interface IDiffToolLauncher
{
    Task<string?> LaunchFileDiffAsync(
        string repositoryPath,
        string? leftRevision,
        string? rightRevision,
        string leftRelativePath,
        string rightRelativePath,
        string leftLabel,
        string rightLabel,
        Func<Task>? onExit = null,
        CancellationToken cancellationToken = default);

    string? LaunchRepoDiff(string repositoryPath);

    string? LaunchViewer(string path);

    Task<string?> LaunchMergeAsync(
        string repositoryPath,
        string relativePath,
        Func<Task>? onExit = null,
        CancellationToken cancellationToken = default);
}
