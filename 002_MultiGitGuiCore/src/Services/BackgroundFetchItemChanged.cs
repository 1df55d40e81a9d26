/*
 * Immutable snapshot of one repository's background fetch state, message, completion time and
 * reason.
 */
namespace MultiGitGui.Core.Services;

public sealed record BackgroundFetchItemChanged(
    string RepositoryPath,
    BackgroundFetchItemState State,
    string Message,
    DateTimeOffset? CompletedAt,
    string? Reason);
