/*
 * Immutable clone description: Url and TargetDirectory must be set at creation, while branch,
 * depth, submodule recursion and bare mode are optional.
 */
namespace MultiGitGui.Core.Git;

/// <summary>
/// Describes a repository clone.
/// </summary>
public sealed record CloneRequest
{
    public CloneRequest()
    {
    }

    public required string Url { get; init; }

    public required string TargetDirectory { get; init; }

    public string? Branch { get; init; }

    public int? Depth { get; init; }

    public bool RecurseSubmodules { get; init; }

    public bool Bare { get; init; }
}
