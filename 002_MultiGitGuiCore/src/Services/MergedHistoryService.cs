/*
 * Builds one page of commit history merged across several repositories. Each repository's log is
 * read in parallel through the scheduler as a local read, starting from its first commit. The
 * combined commits are then sorted newest-first and the requested window is cut from the merged
 * list. A repository that throws contributes no commits and is listed in Failures, while
 * cancellation ends the whole call. Progress is reported once for each finished repository.
 */
using System.Collections.Immutable;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Services;

public sealed record MergedHistoryPage
{
    public ImmutableArray<CommitInfo> Commits { get; init; }
        = ImmutableArray<CommitInfo>.Empty;
    public bool HasMore { get; init; }
    /// <summary>
    /// Each failed repository's name, paired with its exception message.
    /// </summary>
    public ImmutableArray<(string RepositoryName, string Error)> Failures { get; init; }
        = ImmutableArray<(string, string)>.Empty;
}

public sealed record MergedHistoryProgress
{
    public required int CompletedRepositories { get; init; }
    public required int TotalRepositories { get; init; }
    public required string RepositoryName { get; init; }
    public required bool Succeeded { get; init; }
    public string? Error { get; init; }
}

public sealed class MergedHistoryService(
    IGitHistoryService history,
    IRepositoryOperationScheduler scheduler)
{
    private readonly IGitHistoryService _history = history;
    private readonly IRepositoryOperationScheduler _scheduler = scheduler;

    public async Task<MergedHistoryPage> GetPageAsync(
        IReadOnlyList<BatchTarget> targets,
        LogQuery query,
        int pageSize,
        CancellationToken cancellationToken,
        IProgress<MergedHistoryProgress>? progress = null)
    {
        if (targets.Count == 0)
        {
            return new MergedHistoryPage();
        }

        // Each repository reads enough commits from its start to cover the merged list up to the
        // end of the page, plus one more that HasMore relies on. Example: Skip 50 and pageSize 25
        // read 76 commits per repository.
        var perRepositoryTake = query.Skip + pageSize + 1;
        var completedRepositories = 0;
        var results = await Task.WhenAll(targets.Select(async target =>
        {
            try
            {
                var commits = await _scheduler.RunAsync(
                    target.RepositoryPath,
                    GitWorkKind.LocalRead,
                    token => _history.GetLogAsync(
                        target.RepositoryPath,
                        target.RepositoryName,
                        query with { Skip = 0, Take = perRepositoryTake },
                        token),
                    cancellationToken);
                ReportProgress(target.RepositoryName, true, null);
                return (target.RepositoryName, commits, (string?)null);
            }
            catch (OperationCanceledException)
            {
                // Preserve user cancellation rather than downgrading it to a
                // per-repository failure.
                throw;
            }
            catch (Exception exception)
            {
                ReportProgress(target.RepositoryName, false, exception.Message);
                return (target.RepositoryName, ImmutableArray<CommitInfo>.Empty, exception.Message);
            }

            void ReportProgress(string repositoryName, bool succeeded, string? error)
            {
                // Progress stops once cancellation is requested. The counter is incremented
                // atomically because repositories finish concurrently.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                var completed = Interlocked.Increment(ref completedRepositories);
                progress?.Report(new MergedHistoryProgress
                {
                    CompletedRepositories = completed,
                    TotalRepositories = targets.Count,
                    RepositoryName = repositoryName,
                    Succeeded = succeeded,
                    Error = error
                });
            }
        }));
        // Surfaces cancellation even when every repository finished before the token was observed.
        cancellationToken.ThrowIfCancellationRequested();

        // Falls back to author time when committer time is absent. Repository name and id break
        // ties ordinally, so commits with equal timestamps keep the same order across calls.
        var sorted = results
            .SelectMany(result => result.Item2)
            .OrderByDescending(c => c.CommitterWhen ?? c.AuthorWhen)
            .ThenByDescending(c => c.AuthorWhen)
            .ThenBy(c => c.RepositoryName, StringComparer.Ordinal)
            .ThenBy(c => c.Id, StringComparer.Ordinal)
            .ToList();
        // HasMore below is true when at least one merged commit lies past this page; for example,
        // it is true when 76 commits are collected with Skip 50 and pageSize 25.
        var page = sorted.Skip(query.Skip).Take(pageSize).ToImmutableArray();
        var failures = results
            .Where(result => result.Item3 is not null)
            .Select(result => (RepositoryName: result.Item1, Error: result.Item3!))
            .ToImmutableArray();
        return new MergedHistoryPage
        {
            Commits = page,
            HasMore = sorted.Count > query.Skip + pageSize,
            Failures = failures
        };
    }
}
