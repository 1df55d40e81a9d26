namespace MultiGitGui.App.Services;

/// <summary>Refreshes the status of the named repositories after a change and reloads the visible page.</summary>
public interface ITargetedRefresh
{
    Task RunAsync(IReadOnlyList<string> repositoryPaths, CancellationToken cancellationToken = default);
}
