using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

/// <summary>
/// One row of the push summary: what will happen to one repository, derived from its status and the
/// push request.
/// </summary>
public sealed record PushPlanItem
{
    public required string RepositoryPath { get; init; }

    public required string RepositoryName { get; init; }

    /// <summary>The local branch HEAD points to, or <see langword="null"/> when HEAD is invalid.</summary>
    public string? SourceBranch { get; init; }

    /// <summary>The tracking branch such as origin/main, or <see langword="null"/> without one.</summary>
    public string? Upstream { get; init; }

    public required string Remote { get; init; }

    /// <summary>The expanded target branch or change ref, or <see langword="null"/> when unknown.</summary>
    public string? TargetRef { get; init; }

    /// <summary>The full argv after "git".</summary>
    public IReadOnlyList<string> Arguments { get; init; } = [];

    /// <summary>
    /// Why the repository will not be pushed, or <see langword="null"/> when it will.
    /// </summary>
    public string? Problem { get; init; }

    /// <summary>An advisory for the user.</summary>
    public string? Warning { get; init; }

    public int Ahead { get; init; }

    public int Behind { get; init; }

    /// <summary>Whether there is nothing to push, so pushing would only rewrite a ref to the same commits.</summary>
    public bool IsUpToDate { get; init; }

    public bool CanPush => Problem is null;

    /// <summary>The source:destination refspec, mainly for display.</summary>
    public string Refspec => SourceBranch is not null && TargetRef is not null ? $"HEAD:{TargetRef}" : string.Empty;
}

/// <summary>
/// Turns a <see cref="PushRequest"/> and a branch status into a concrete <c>git push</c> invocation.
/// Building the arguments here, rather than inside the executor, keeps it testable without spawning git.
/// </summary>
public static class PushSpecBuilder
{
    public const string DefaultReviewTemplate = "refs/for/{branch}";

    public const string DefaultDirectTemplate = "refs/heads/{branch}";

    /// <summary>
    /// Plans the push for one repository. <paramref name="remoteOverride"/> and
    /// <paramref name="templateOverride"/> let the caller replace the request's defaults for this
    /// repository; both are validated like the request's own values.
    /// </summary>
    public static PushPlanItem Build(
        string repositoryPath,
        string repositoryName,
        RepoStatusSnapshot status,
        IReadOnlyList<RemoteInfo> remotes,
        PushRequest request,
        string? remoteOverride = null,
        string? templateOverride = null)
    {
        // A blank or whitespace override falls back to the request's value, so an empty
        // per-repository setting never clears the remote or template.
        var remote = string.IsNullOrWhiteSpace(remoteOverride) ? request.Remote : remoteOverride.Trim();
        var template = string.IsNullOrWhiteSpace(templateOverride) ? request.TargetRefTemplate : templateOverride.Trim();

        // Every early exit reports the branch, upstream and ahead/behind counts, so a refused row
        // still shows the repository's state without arguments or a target ref.
        PushPlanItem Problem(string reason) => new()
        {
            RepositoryPath = repositoryPath,
            RepositoryName = repositoryName,
            SourceBranch = status.CurrentBranch,
            Upstream = status.Upstream,
            Remote = remote,
            Problem = reason,
            Ahead = status.Ahead,
            Behind = status.Behind,
        };

        // Order matters: status faults, bare, unborn and detached states are checked before the
        // remote, because without a source branch no later check means anything.
        if (status.IsFaulted)
        {
            return Problem(status.Error ?? "The repository status could not be read.");
        }

        if (status.IsBare)
        {
            return Problem("The repository is bare and has nothing to push from a working tree.");
        }

        if (status.IsUnborn)
        {
            return Problem("The branch has no commits yet.");
        }

        if (status.IsDetached || string.IsNullOrEmpty(status.CurrentBranch))
        {
            return Problem("HEAD is detached, so there is no source branch to push.");
        }

        var remoteOutcome = GitValidation.ValidateRemoteName(remote);
        if (!remoteOutcome.IsValid)
        {
            return Problem(remoteOutcome.Error!);
        }

        // An empty remote list skips this check, so a repository whose remotes were not listed is
        // still planned and git itself reports an unknown remote.
        if (remotes.Count > 0 && remotes.All(r => !string.Equals(r.Name, remote, StringComparison.Ordinal)))
        {
            return Problem($"The repository has no remote named '{remote}'.");
        }

        var upstreamBranch = ExtractUpstreamBranch(status.Upstream, remote);

        string targetRef;
        // An absolute target ref bypasses the template and the upstream requirement entirely, but
        // is still validated below.
        if (!string.IsNullOrWhiteSpace(request.AbsoluteTargetRef))
        {
            targetRef = request.AbsoluteTargetRef.Trim();
        }
        else
        {
            if (request.UseUpstreamBranchForTemplate && upstreamBranch is null)
            {
                return Problem("The branch has no upstream, so the target ref cannot be derived from the upstream branch.");
            }

            // The null-forgiving operator holds because the branch above returns when the upstream
            // is required and absent.
            var branch = request.UseUpstreamBranchForTemplate ? upstreamBranch! : status.CurrentBranch;
            targetRef = ExpandTemplate(template, branch, upstreamBranch, repositoryName);
        }

        // A template made only of placeholders can expand to an empty string, for example
        // "{branch}" with an empty current branch, which would give the bare refspec "HEAD:".
        if (string.IsNullOrWhiteSpace(targetRef))
        {
            return Problem("The target ref template produced an empty ref.");
        }

        var targetOutcome = GitValidation.ValidateTargetRef(targetRef);
        if (!targetOutcome.IsValid)
        {
            return Problem(targetOutcome.Error!);
        }

        // Options are built before any argument is added, so a bad review value refuses the whole
        // repository rather than pushing without it.
        var optionResult = BuildPushOptions(request);
        if (optionResult.Error is not null)
        {
            return Problem(optionResult.Error);
        }

        var arguments = new List<string> { "push" };
        if (request.DryRun)
        {
            // A dry run never updates a remote-tracking ref and writes no objects: it only reports.
            arguments.Add("--dry-run");
        }

        if (request.Atomic)
        {
            arguments.Add("--atomic");
        }

        if (request.NoThin)
        {
            arguments.Add("--no-thin");
        }

        // Force-with-lease, set-upstream and follow-tags only apply to direct pushes; a review
        // push to refs/for/... never sends them even when the request sets them.
        if (request.Mode == PushMode.Direct)
        {
            if (request.ForceWithLease)
            {
                // The bare form uses the expected value implied by the remote-tracking ref, so a new
                // commit pushed since the last fetch is refused. A bare --force would discard it.
                arguments.Add("--force-with-lease");
            }

            if (request.SetUpstream)
            {
                arguments.Add("--set-upstream");
            }

            if (request.PushTags)
            {
                arguments.Add("--follow-tags");
            }
        }

        foreach (var option in optionResult.Options)
        {
            // The separate-argument form keeps a value with spaces or '=' intact.
            arguments.Add("-o");
            arguments.Add(option);
        }

        // The remote and refspec always come last, after every flag and push option.
        arguments.Add(remote);
        arguments.Add($"HEAD:{targetRef}");

        // Up to date only when nothing is ahead and the target is the upstream branch itself, e.g.
        // upstream origin/main in direct mode with target refs/heads/main and Ahead 0.
        var upToDate = status.HasUpstream
            && status.Ahead == 0
            && (request.Mode == PushMode.Direct
                ? string.Equals(targetRef, $"refs/heads/{upstreamBranch}", StringComparison.Ordinal)
                : string.Equals(targetRef, $"refs/for/{upstreamBranch}", StringComparison.Ordinal));

        return new PushPlanItem
        {
            RepositoryPath = repositoryPath,
            RepositoryName = repositoryName,
            SourceBranch = status.CurrentBranch,
            Upstream = status.Upstream,
            Remote = remote,
            TargetRef = targetRef,
            Arguments = arguments,
            Ahead = status.Ahead,
            Behind = status.Behind,
            IsUpToDate = upToDate,
        };
    }

    /// <summary>
    /// Expands <c>{branch}</c>, <c>{upstreamBranch}</c> and <c>{repo}</c>. The placeholders are
    /// replaced as whole tokens rather than parsed, so an unrecognised one such as <c>{unknown}</c> is
    /// left in place and fails target-ref validation instead of silently vanishing.
    /// </summary>
    internal static string ExpandTemplate(string template, string branch, string? upstreamBranch, string repositoryName) => template
        .Replace("{branch}", branch, StringComparison.Ordinal)
        .Replace("{upstreamBranch}", upstreamBranch ?? branch, StringComparison.Ordinal)
        .Replace("{repo}", repositoryName, StringComparison.Ordinal)
        .Trim();

    /// <summary>
    /// Extracts the branch from <c>origin/feature/x</c>. A leading <c>remote/</c> is cut, so a nested
    /// branch keeps its slashes; otherwise everything up to the first slash is cut.
    /// <see langword="null"/> when the upstream is absent.
    /// </summary>
    internal static string? ExtractUpstreamBranch(string? upstream, string remote)
    {
        if (string.IsNullOrEmpty(upstream))
        {
            return null;
        }

        // With remote "origin", "origin/feature/x" gives "feature/x"; an upstream of another
        // remote, "fork/feature/x", also gives "feature/x" through the first-slash cut below.
        var prefix = $"{remote}/";
        if (upstream.StartsWith(prefix, StringComparison.Ordinal))
        {
            return upstream[prefix.Length..];
        }

        var slash = upstream.IndexOf('/', StringComparison.Ordinal);
        // A slash at index 0 or no slash returns the upstream unchanged rather than an empty or
        // leading-slash name.
        return slash <= 0 ? upstream : upstream[(slash + 1)..];
    }

    private sealed record PushOptionResult(IReadOnlyList<string> Options, string? Error);

    private static PushOptionResult BuildPushOptions(PushRequest request)
    {
        var options = new List<string>();

        if (request.Mode == PushMode.Review)
        {
            var reviewError = BuildReviewOptions(request.Review, options);
            if (reviewError is not null)
            {
                // Any error discards all options collected so far, so a partial option list is
                // never returned.
                return new PushOptionResult([], reviewError);
            }
        }

        // Extra options are appended in both modes, after any review options.
        var extraError = BuildExtraOptions(request.ExtraPushOptions, options);
        return extraError is null ? new PushOptionResult(options, null) : new PushOptionResult([], extraError);
    }

    private static string? BuildReviewOptions(GerritReviewOptions review, List<string> options)
    {
        if (AppendValue(review.Topic, "topic", "Topic", options) is { } topicError)
        {
            return topicError;
        }

        if (AppendList(review.Reviewers, "r", "Reviewer", options) is { } reviewerError)
        {
            return reviewerError;
        }

        if (AppendList(review.CarbonCopies, "cc", "CC", options) is { } carbonCopyError)
        {
            return carbonCopyError;
        }

        if (AppendList(review.Hashtags, "hashtag", "Hashtag", options) is { } hashtagError)
        {
            return hashtagError;
        }

        // The conflicting-pair checks run after topic, reviewers, CCs and hashtags, so a bad value
        // in those is reported first.
        if (review.WorkInProgress && review.ReadyForReview)
        {
            return "'Work in progress' and 'Ready for review' cannot both be set.";
        }

        if (review.Private && review.RemovePrivate)
        {
            return "'Private' and 'Remove private' cannot both be set.";
        }

        if (review.Merged && review.Edit)
        {
            return "'Merged' and 'Edit' cannot both be set.";
        }

        if (review.WorkInProgress)
        {
            options.Add("wip");
        }

        if (review.ReadyForReview)
        {
            options.Add("ready");
        }

        if (review.Private)
        {
            options.Add("private");
        }

        if (review.RemovePrivate)
        {
            options.Add("remove-private");
        }

        if (review.PublishComments)
        {
            options.Add("publish-comments");
        }

        if (review.SubmitImmediately)
        {
            options.Add("submit");
        }

        if (review.Merged)
        {
            options.Add("merged");
        }

        if (review.Edit)
        {
            options.Add("edit");
        }

        if (review.SkipValidation)
        {
            options.Add("skip-validation");
        }

        if (AppendList(review.Labels, "l", "Label", options) is { } labelError)
        {
            return labelError;
        }

        // Notify is matched case-insensitively and sent upper-cased, e.g. " owner " becomes
        // "notify=OWNER".
        if (!string.IsNullOrWhiteSpace(review.Notify))
        {
            var notify = review.Notify.Trim().ToUpperInvariant();
            if (notify is not ("NONE" or "OWNER" or "OWNER_REVIEWERS" or "ALL"))
            {
                return "Notify must be one of NONE, OWNER, OWNER_REVIEWERS or ALL.";
            }

            options.Add("notify=" + notify);
        }

        if (AppendList(review.NotifyTo, "notify-to", "Notify-to", options) is { } notifyToError)
        {
            return notifyToError;
        }

        if (AppendList(review.NotifyCc, "notify-cc", "Notify-cc", options) is { } notifyCcError)
        {
            return notifyCcError;
        }

        if (AppendList(review.NotifyBcc, "notify-bcc", "Notify-bcc", options) is { } notifyBccError)
        {
            return notifyBccError;
        }

        if (AppendValue(review.Base, "base", "Base", options) is { } baseError)
        {
            return baseError;
        }

        if (!string.IsNullOrWhiteSpace(review.Message))
        {
            var message = review.Message.Trim();
            // Any control character is refused, not only line breaks, since tabs and the like also
            // fall under char.IsControl.
            if (message.Any(char.IsControl))
            {
                return "The patch-set description cannot contain line breaks.";
            }

            options.Add("m=" + message);
        }

        return null;
    }

    private static string? BuildExtraOptions(IReadOnlyList<string> extraPushOptions, List<string> options)
    {
        foreach (var extra in extraPushOptions)
        {
            // Blank entries are skipped silently rather than refused.
            if (string.IsNullOrWhiteSpace(extra))
            {
                continue;
            }

            var option = extra.Trim();
            // A control character could split or corrupt the option once it reaches git, so the
            // whole push is refused instead.
            if (option.Any(char.IsControl))
            {
                return $"The push option '{option}' contains control characters.";
            }

            options.Add(option);
        }

        return null;
    }

    private static string? AppendValue(string? value, string optionKey, string fieldName, List<string> options)
    {
        if (Check(value, fieldName) is { } error)
        {
            return error;
        }

        if (!string.IsNullOrWhiteSpace(value))
        {
            options.Add($"{optionKey}={value.Trim()}");
        }

        return null;
    }

    private static string? AppendList(IReadOnlyList<string> values, string optionKey, string fieldName, List<string> options)
    {
        // The first invalid entry stops the loop; entries already appended stay in the list but
        // the caller discards it on error.
        foreach (var value in values)
        {
            if (Check(value, fieldName) is { } error)
            {
                return error;
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                options.Add($"{optionKey}={value.Trim()}");
            }
        }

        return null;
    }

    private static string? Check(string? value, string fieldName)
    {
        var outcome = GitValidation.ValidateReviewOptionValue(value, fieldName);
        return outcome.IsValid ? null : outcome.Error;
    }
}
