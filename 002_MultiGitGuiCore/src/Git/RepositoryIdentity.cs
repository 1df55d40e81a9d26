/*
 * Describes a repository resolved from an input path, including its work tree, its git directory
 * and its shared common git directory. A linked worktree is recognised when those two directories
 * differ. SerializationKey uppercases the common dir on case-insensitive file systems, so
 * differently cased paths give one key.
 */
namespace MultiGitGui.Core.Git;

public sealed record RepositoryIdentity
{
    public required string InputPath { get; init; }

    public required string WorkTreeRoot { get; init; }

    public required string GitDir { get; init; }

    public required string GitCommonDir { get; init; }

    public bool IsBare { get; init; }

    public bool IsLinkedWorktree => !PathUtilities.AreSame(GitDir, GitCommonDir);

    public string SerializationKey =>
        PathUtilities.IsCaseInsensitiveFileSystem
            ? GitCommonDir.ToUpperInvariant()
            : GitCommonDir;

    public string? Error { get; init; }

    public bool IsValid => Error is null;

    /// <summary>
    /// Builds a failed identity whose git paths are empty and which carries the error text.
    /// </summary>
    public static RepositoryIdentity Invalid(string path, string error) =>
        new()
        {
            InputPath = path,
            WorkTreeRoot = path,
            GitDir = string.Empty,
            GitCommonDir = string.Empty,
            Error = error
        };
}
