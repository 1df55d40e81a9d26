using System.Collections.Immutable;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

/// <summary>
/// One Git exchange: the command line, its outcome and its captured output.
/// </summary>
public sealed record TranscriptEntry
{
    public required string CommandLine { get; init; }
    public required int ExitCode { get; init; }
    public required string Output { get; init; }
    public required TimeSpan Duration { get; init; }
    /// <summary>
    /// Stored separately from ExitCode, so readers need not infer success from the code.
    /// </summary>
    public required bool Succeeded { get; init; }

    /// <summary>
    /// True when the exchange was a background repository read.
    /// </summary>
    public bool IsBackgroundRead { get; init; }
}

/// <summary>
/// Captured Git activity for one repository.
/// </summary>
public sealed record RepositoryTranscript
{
    public required string RepositoryPath { get; init; }
    public required string RepositoryName { get; init; }
    /// <summary>
    /// Entries for a single repository only. Exchanges without a repository go to
    /// TranscriptSnapshot.Unattributed.
    /// </summary>
    public ImmutableArray<TranscriptEntry> Entries { get; init; }

    /// <summary>
    /// True when this repository's earlier entries have already been
    /// dropped to keep the transcript within its bound.
    /// </summary>
    public bool EarlierEntriesOmitted { get; init; }
}

/// <summary>
/// A point-in-time view of the in-memory operation transcript.
/// </summary>
public sealed record TranscriptSnapshot
{
    /// <summary>
    /// Exchanges attributed to a repository, grouped by repository.
    /// </summary>
    public ImmutableArray<RepositoryTranscript> Repositories { get; init; }

    /// <summary>
    /// Exchanges that could not be attributed to one repository.
    /// </summary>
    public ImmutableArray<TranscriptEntry> Unattributed { get; init; }

    /// <summary>
    /// True when the transcript holds no exchange at all, so callers do
    /// not have to walk the repository groups themselves.
    /// </summary>
    public bool IsEmpty => Repositories.IsEmpty && Unattributed.IsEmpty;
}
