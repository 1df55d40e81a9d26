namespace MultiGitGui.Core.Gerrit;

/// <summary>Why a repository is recommended for a Gerrit project.</summary>
public enum GerritRepositoryMatchKind
{
    /// <summary>A remote URL points at the project.</summary>
    Remote,
    /// <summary>The repository's name resembles the project's.</summary>
    Name
}
