namespace MultiGitGui.Core.Git;

/// <summary>Feature support derived from the parsed Git version.</summary>
public sealed record GitCapabilities
{
    /// <summary>All features off (equivalent to Git 2.30 and older).</summary>
    public static readonly GitCapabilities None = FromVersion(null);

    /// <summary>Reapplying cherry-picks is available (Git 2.31+).</summary>
    public required bool SupportsReapplyCherryPicks { get; init; }

    /// <summary>Updating refs is available (Git 2.38+).</summary>
    public required bool SupportsUpdateRefs { get; init; }

    /// <summary>Derives flags from a Git version; a <c>null</c> version turns every feature off.</summary>
    public static GitCapabilities FromVersion(System.Version? version)
        => new()
        {
            SupportsReapplyCherryPicks = IsAtLeast(version, 2, 31),
            SupportsUpdateRefs = IsAtLeast(version, 2, 38)
        };

    /// <summary>
    /// Version comparison treats 2.31 as equal to 2.31.0, so any 2.31 build qualifies; null always
    /// yields false.
    /// </summary>
    private static bool IsAtLeast(System.Version? version, int major, int minor)
        => version is not null && version >= new System.Version(major, minor);
}
