namespace MultiGitGui.Core.Merge;

/// <summary>Outcome of running <c>git merge-file</c> with materialized file contents.</summary>
public sealed record MergePlanResult {
    /// <summary>True when a document was produced, including documents that carry conflict markers.</summary>
    public required bool Succeeded { get; init; }

    /// <summary>Parsed result, or null when the tool failed to run.</summary>
    public MergeDocument? Document { get; init; }

    /// <summary>Failure detail when <see cref="Succeeded"/> is false.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Produces a successful result.</summary>
    public static MergePlanResult Ok(MergeDocument document) =>
        new() { Succeeded = true, Document = document };

    /// <summary>Produces a failed result with an explanation.</summary>
    public static MergePlanResult Failed(string message) =>
        new() { Succeeded = false, ErrorMessage = message };
}
