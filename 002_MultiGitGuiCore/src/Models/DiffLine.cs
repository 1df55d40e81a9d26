namespace MultiGitGui.Core.Models;

/// <summary>
/// One line of a hunk body, without its marker column. A side's line number is <c>null</c> where
/// the line does not exist on that side.
/// </summary>
public sealed record DiffLine
{
    public required DiffLineKind Kind { get; init; }

    public required string Text { get; init; }

    public int? OldLineNumber { get; init; }

    public int? NewLineNumber { get; init; }
}
