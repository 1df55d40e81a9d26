namespace MultiGitGui.Core.Git;

/// <summary>One branch name offered by the up-merge branch dropdowns.</summary>
public sealed record BranchCandidate {
    /// <summary>Local name, or <c>&lt;remote&gt;/&lt;branch&gt;</c> for a remote-only tip.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Preferred remote for ref resolution, or null for plain local names.</summary>
    public string? PinnedRemote { get; init; }

    /// <summary>Repositories exposing this name.</summary>
    public required int RepositoryCount { get; init; }

    /// <summary>Repositories with a local <c>refs/heads</c> entry.</summary>
    public required int LocalCount { get; init; }

    /// <summary>Repositories whose only tip is a remote-tracking ref.</summary>
    public required int RemoteOnlyCount { get; init; }
}
