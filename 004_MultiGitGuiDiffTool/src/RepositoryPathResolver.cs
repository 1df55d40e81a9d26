namespace MultiGitGui.DiffTool;

/// <summary>Finds the working-tree root that holds a folder.</summary>
internal static class RepositoryPathResolver
{
    /// <summary>
    /// Walks up from <paramref name="directory"/> to the first folder with a <c>.git</c> entry (a
    /// folder, or a file for worktrees and submodules); null when there is none.
    /// </summary>
    public static string? FindRoot(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return null;

        for (var current = new DirectoryInfo(Path.GetFullPath(directory)); current is not null; current = current.Parent)
        {
            var dotGit = Path.Combine(current.FullName, ".git");
            if (Directory.Exists(dotGit) || File.Exists(dotGit))
                return current.FullName;
        }

        return null;
    }
}
