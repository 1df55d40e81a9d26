using System.Collections.Immutable;

namespace MultiGitGui.Core.Models;

/// <summary>
/// The blame of one file at one revision (<c>null</c> for the working tree).
/// </summary>
public sealed record BlameResult
{
    public required string Path { get; init; }

    public string? Revision { get; init; }

    public ImmutableArray<BlameLine> Lines { get; init; } = ImmutableArray<BlameLine>.Empty;
}
