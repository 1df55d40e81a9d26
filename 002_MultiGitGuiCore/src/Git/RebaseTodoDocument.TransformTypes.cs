using System;
using System.Collections.Generic;

namespace MultiGitGui.Core.Git;

/// <summary>Edit intent handed to <see cref="RebaseTodoDocument"/>'s transform.</summary>
public sealed record RebaseTodoTransformIntent
{
    /// <summary>The commits the user kept (pick, reword, or squash/fixup).</summary>
    public IReadOnlyList<RebaseCommitIntent> Commits { get; init; } = [];

    /// <summary>External picks to insert (branch-off tip insert).</summary>
    public IReadOnlyList<RebaseExternalPick> Adds { get; init; } = [];

    /// <summary>
    /// True when the user reordered rows. Encode writes lines in the
    /// order of <see cref="Commits"/>; off, lines stay in the original
    /// file order (just retagged).
    /// </summary>
    public bool ApplyUserOrder { get; init; }

    /// <summary>Per-commit author dates, keyed by full sha.</summary>
    public IReadOnlyDictionary<string, DateTimeOffset> AuthorDates { get; init; }
        = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Reconciliation summary handed to the route.</summary>
public sealed record RebaseTodoReconciliation
{
    /// <summary>Shas present in the todo but missing from the final list.</summary>
    public IReadOnlyList<string> DroppedByGit { get; init; } = [];

    /// <summary>True when the encoded order ≠ the original todo order.</summary>
    public bool OrderChanged { get; init; }

    /// <summary>True iff any commit was dropped or the order changed.</summary>
    public bool HasMaterialDelta => DroppedByGit.Count > 0 || OrderChanged;
}

/// <summary>Discriminated result of a single-shot transform</summary>
public sealed record RebaseTodoTransformResult
{
    /// <summary>True when the transform succeeded.</summary>
    public bool Succeeded { get; init; }

    /// <summary>Final document; the caller encodes it to disk.</summary>
    public RebaseTodoDocument? Document { get; init; }

    /// <summary>Reconciliation summary.</summary>
    public RebaseTodoReconciliation Reconciliation { get; init; } = new();

    /// <summary>Human-readable errors accumulated.</summary>
    public IReadOnlyList<string> Errors { get; init; } = [];

    /// <summary>Message scratch files produced by the transform.</summary>
    public IReadOnlyList<string> MessageFiles { get; init; } = [];

    /// <summary>Short-hand for the failing case.</summary>
    public static RebaseTodoTransformResult Fail(params string[] errors)
        => new() { Succeeded = false, Errors = errors };

    /// <summary>Overload for callers that already hold a list.</summary>
    public static RebaseTodoTransformResult Fail(IReadOnlyList<string> errors)
        => new() { Succeeded = false, Errors = errors };
}
