using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Services;

/// <summary>What a refresh session was started for; it picks the toast texts.</summary>
public enum RefreshSessionKind
{
    Manual,
    Import,
}

/// <summary>Refreshes a set of repositories and then fetches them, under one progress toast.</summary>
public interface IRefreshSession
{
    /// <summary>Opened from the result toast when a repository failed.</summary>
    Action? FailureDetailsOpener { get; set; }

    Task RunAsync(RefreshSessionKind kind, IReadOnlyList<RepositoryStatusViewModel> rows);
}
