namespace MultiGitGui.Core.Git;

/// <summary>
/// Represents a request to create a tag in a repository.
/// </summary>
public sealed record TagRequest
{
    /// <summary>
    /// Gets the name of the tag to create.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the revision (commit, branch, or other reference) to which the tag will point.
    /// </summary>
    public string? Revision { get; init; }

    /// <summary>
    /// Gets the message associated with the tag.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Gets a value indicating whether the tag is annotated.
    /// </summary>
    public bool Annotated { get; init; }

    /// <summary>
    /// Gets a value indicating whether the operation can overwrite an existing tag with the same name.
    /// </summary>
    public bool Force { get; init; }

    /// <summary>
    /// Gets a value indicating whether the created tag is signed.
    /// </summary>
    public bool Sign { get; init; }
}
