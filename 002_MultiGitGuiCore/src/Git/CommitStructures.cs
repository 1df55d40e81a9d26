/*
 * Option sets for fetch, pull, checkout, commit and cherry-pick. Each is a sealed record with
 * init-only properties, so a caller fills one in with an object initializer and cannot change it
 * afterwards.
 */
using System;
using System.Collections.Generic;

namespace MultiGitGui.Core.Git;

public sealed record FetchRequest
{
    public string? Remote { get; init; }

    public bool AllRemotes { get; init; }

    /// <summary>
    /// Defaults to true, so a request that never sets Prune asks for pruning; to turn it off, set
    /// it to false.
    /// </summary>
    public bool Prune { get; init; } = true;

    public bool PruneTags { get; init; }

    /// <summary>
    /// Also defaults to true, unlike the other flags here, which default to false.
    /// </summary>
    public bool Tags { get; init; } = true;

    public bool Recurse { get; init; }

    public int? Depth { get; init; }

    public IReadOnlyList<string>? RefSpecs { get; init; }

    public TimeSpan? Timeout { get; init; }
}

public sealed record PullRequest
{
    public string? Remote { get; init; }

    public string? Branch { get; init; }

    public PullStrategy Strategy { get; init; }

    /// <summary>
    /// Defaults to true, matching the fetch default.
    /// </summary>
    public bool Prune { get; init; } = true;

    public bool Autostash { get; init; }

    public bool RecurseSubmodules { get; init; }
}

public sealed record CheckoutRequest
{
    /// <summary>
    /// Required, so an initializer that omits Branch does not compile.
    /// </summary>
    public required string Branch { get; init; }

    public bool CreateIfMissing { get; init; }

    public string? CreateFrom { get; init; }

    public string? TrackRemote { get; init; }

    public bool Force { get; init; }
}

public sealed record CommitRequest
{
    public required string Message { get; init; }

    public bool Amend { get; init; }

    public bool SignOff { get; init; }

    public bool AllowEmpty { get; init; }

    public bool NoVerify { get; init; }

    public bool ResetAuthor { get; init; }

    public bool GpgSign { get; init; }

    public bool NoGpgSign { get; init; }

    public string? AuthorDate { get; init; }

    public bool NoEdit { get; init; }
}

public sealed record CherryPickRequest
{
    /// <summary>
    /// Record equality compares this list by reference, not by its items.
    /// </summary>
    public required IReadOnlyList<string> Revisions { get; init; }

    public bool NoCommit { get; init; }

    public bool FastForward { get; init; }

    public bool AllowEmpty { get; init; }

    public GitSwitch GpgSign { get; init; }
}
