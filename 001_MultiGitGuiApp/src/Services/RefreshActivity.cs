using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.App.Services;

/// <summary>
/// Production <see cref="IRepositoryActivity"/> that reads refresh state
/// from the running coordinator; this adapter only exposes reads.
/// </summary>
public sealed class RefreshActivity : IRepositoryActivity
{
    /// <summary>
    /// Each read goes live to the coordinator; nothing is cached, so results reflect its state at
    /// call time.
    /// </summary>
    private RefreshCoordinator refresh;

    public RefreshActivity(RefreshCoordinator refresh)
    {
        this.refresh = refresh;
    }

    public bool IsRefreshingAnything => this.refresh.IsRefreshingAnything;

    public bool IsRepositoryRefreshing(string repositoryPath) => this.refresh.IsRepositoryRefreshing(repositoryPath);
}
