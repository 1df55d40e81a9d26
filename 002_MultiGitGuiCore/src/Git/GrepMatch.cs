/*
 * One search hit: its repository, file, line number and line text, all required.
 */
namespace MultiGitGui.Core.Git;

public sealed record GrepMatch
{
    public required string RepositoryPath { get; init; }
    public required string Path { get; init; }
    public required int LineNumber { get; init; }
    public required string Line { get; init; }
}
