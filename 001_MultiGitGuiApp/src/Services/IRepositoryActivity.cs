namespace MultiGitGui.App.Services;

/// <summary>Reads whether repositories are being refreshed or fetched right now.</summary>
public interface IRepositoryActivity
{
    bool IsRefreshingAnything { get; }

    bool IsRepositoryRefreshing(string repositoryPath);
}
