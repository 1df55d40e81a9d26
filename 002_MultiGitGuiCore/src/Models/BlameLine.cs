namespace MultiGitGui.Core.Models;

/// <summary>
/// One line of the final file with the commit that last changed it.
/// </summary>
public sealed record BlameLine
{
    /// <summary>1-based line number in the blamed file.</summary>
    public required int LineNumber { get; init; }

    public required string CommitId { get; init; }

    public required string Text { get; init; }

    public string? AuthorName { get; init; }

    public string? AuthorEmail { get; init; }

    public DateTimeOffset? AuthorWhen { get; init; }

    public string? Summary { get; init; }

    /// <summary>The path the line had in <see cref="CommitId"/>.</summary>
    public string? OriginalPath { get; init; }

    public int OriginalLineNumber { get; init; }

    /// <summary>True when the commit is a boundary commit of the blamed range.</summary>
    public bool IsBoundary { get; init; }

    /// <summary>
    /// Ids shorter than 8 characters are returned whole.
    /// </summary>
    public string ShortCommitId => CommitId.Length < 8 ? CommitId : CommitId[..8];
}
