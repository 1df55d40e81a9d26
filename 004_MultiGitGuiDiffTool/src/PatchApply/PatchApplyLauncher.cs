using Avalonia.Controls;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Core.DiffTool;

namespace MultiGitGui.DiffTool.PatchApply;

/// <summary>Opens the apply-patch window.</summary>
internal static class PatchApplyLauncher
{
    public static void Open(Window owner, string repositoryPath, ILocalizationService localization, string? initialPatchPath = null)
    {
        var window = new PatchApplyWindow(repositoryPath, localization, initialPatchPath);
        DiffToolGlass.Enable(window);
        window.Show(owner);
    }

    /// <summary>Resolve the repository for patch apply (repo mode or compare side paths).</summary>
    public static string? ResolveRepositoryPath(DiffToolArguments arguments)
    {
        // Repo and apply-patch modes already carry the repository path.
        if (arguments.Mode is DiffToolMode.Repo or DiffToolMode.ApplyPatch)
        {
            return arguments.RepoPath;
        }

        // Otherwise the left side is tried before the right, and the first side whose folder lies
        // inside a repository wins; null means no repository was found.
        foreach (var side in new[] { arguments.LeftPath, arguments.RightPath })
        {
            if (side is not null)
            {
                var root = RepositoryPathResolver.FindRoot(Path.GetDirectoryName(side));
                if (root is not null) return root;
            }
        }

        return null;
    }
}
