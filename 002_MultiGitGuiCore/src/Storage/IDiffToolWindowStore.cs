/*
 * Stores diff tool window options with load messages and returns a DiffToolWindowPlacement for a
 * kind string.
 */
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Storage;

public interface IDiffToolWindowStore
{
    DiffToolWindowOptions Current { get; }
    IReadOnlyList<string> LoadMessages { get; }
    void Save(DiffToolWindowOptions settings);
    void Update(Action<DiffToolWindowOptions> mutate);
    DiffToolWindowPlacement GetPlacement(string kind);
}
