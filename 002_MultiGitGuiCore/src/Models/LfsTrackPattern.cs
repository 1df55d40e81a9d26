namespace MultiGitGui.Core.Models;

/// <summary>
/// One pattern row from a folder's <c>.gitattributes</c> that has the <c>lockable</c> attribute.
/// Surfaced in the LFS Lock Manager dialog so the user can manage which patterns are tracked.
/// </summary>
/// <remarks>
/// Only patterns marked <c>lockable</c> at the file level are surfaced. Repo-internal LFS patterns
/// (<c>filter=lfs</c>) that aren't lockable are intentionally hidden — the dialog is for lock
/// management, not a generic attribute editor.
/// </remarks>
public sealed record LfsTrackPattern
{
    /// <summary>The pattern as written in <c>.gitattributes</c> (e.g. <c>*.psd</c>, <c>docs/**/*.pdf</c>).</summary>
    public required string Pattern { get; init; }

    /// <summary>Whitespace-separated tokens that follow the pattern (e.g. <c>filter=lfs diff=lfs merge=lfs -text lockable</c>).</summary>
    public required string Attributes { get; init; }
}
