/*
 * Holds the current Workspace and its load messages, with saving and updating done now or soon.
 */
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public interface IWorkspaceStore
{
    Workspace Current { get; }
    IReadOnlyList<string> LoadMessages { get; }
    void Save();
    void SaveSoon();
    void Update(Action<Workspace> mutate);
    void UpdateSoon(Action<Workspace> mutate);
}
