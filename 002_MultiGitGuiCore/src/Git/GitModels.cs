namespace MultiGitGui.Core.Git;

/// <summary>Advanced Gerrit "Push Options" — only used when <see cref="PushMode.Review"/> is selected.</summary>
public sealed record GerritReviewOptions
{
    /// <summary><c>topic=&lt;name&gt;</c> — names a Gerrit topic grouping related changes.</summary>
    public string? Topic { get; init; }
    /// <summary><c>r=&lt;email&gt;</c> (repeatable).</summary>
    public IReadOnlyList<string> Reviewers { get; init; } = [];
    /// <summary><c>cc=&lt;email&gt;</c> (repeatable).</summary>
    public IReadOnlyList<string> CarbonCopies { get; init; } = [];
    /// <summary><c>hashtag=&lt;name&gt;</c> (repeatable).</summary>
    public IReadOnlyList<string> Hashtags { get; init; } = [];
    /// <summary><c>wip</c> — mark the change as Work In Progress on upload.</summary>
    public bool WorkInProgress { get; init; }
    /// <summary><c>ready</c> — mark the change as Ready for Review on upload/update.</summary>
    public bool ReadyForReview { get; init; }
    /// <summary><c>private</c> — mark the change as Private.</summary>
    public bool Private { get; init; }
    /// <summary><c>remove-private</c> — remove the Private flag from an existing change.</summary>
    public bool RemovePrivate { get; init; }
    /// <summary><c>m=&lt;message&gt;</c> — attaches a message to the change.</summary>
    public string? Message { get; init; }
    /// <summary><c>publish-comments</c> — publish pending draft comments on the change.</summary>
    public bool PublishComments { get; init; }
    /// <summary><c>l=&lt;label&gt;[+/-/±value]</c> (repeatable) — votes the given label, optionally with a value.</summary>
    public IReadOnlyList<string> Labels { get; init; } = [];
    /// <summary><c>submit</c> — attempt immediate submission after upload + label votes.
    /// Requires <see cref="Labels"/> (or equivalent votes) that satisfy the project's submit rules.</summary>
    public bool SubmitImmediately { get; init; }
    /// <summary><c>notify=&lt;type&gt;</c> — controls who is notified:
    /// <c>NONE</c>, <c>OWNER</c>, <c>OWNER_REVIEWERS</c>, or <c>ALL</c> (the server's default).</summary>
    public string? Notify { get; init; }
    /// <summary><c>base=&lt;ref&gt;</c> — overrides the base commit used for a newly uploaded change/patchset.</summary>
    public string? Base { get; init; }
    /// <summary><c>notify-to=&lt;user&gt;</c> (repeatable) — extra recipients.</summary>
    public IReadOnlyList<string> NotifyTo { get; init; } = [];
    /// <summary><c>notify-cc=&lt;user&gt;</c> (repeatable).</summary>
    public IReadOnlyList<string> NotifyCc { get; init; } = [];
    /// <summary><c>notify-bcc=&lt;user&gt;</c> (repeatable).</summary>
    public IReadOnlyList<string> NotifyBcc { get; init; } = [];
    /// <summary><c>merged</c> push option.</summary>
    public bool Merged { get; init; }
    /// <summary><c>edit</c> — create/modify a Gerrit edit instead of a new patchset.</summary>
    public bool Edit { get; init; }
    /// <summary><c>skip-validation</c> — bypass Gerrit's validation of the pushed commits.</summary>
    public bool SkipValidation { get; init; }

    /// <summary>True when at least one option is set (so a plain Gerrit push does nothing extra).</summary>
    public bool HasAny =>
        !string.IsNullOrWhiteSpace(Topic) || Reviewers.Count > 0 || CarbonCopies.Count > 0 || Hashtags.Count > 0
        || WorkInProgress || ReadyForReview || Private || RemovePrivate || !string.IsNullOrWhiteSpace(Message)
        || PublishComments || Labels.Count > 0 || SubmitImmediately || !string.IsNullOrWhiteSpace(Notify)
        || !string.IsNullOrWhiteSpace(Base) || NotifyTo.Count > 0 || NotifyCc.Count > 0 || NotifyBcc.Count > 0
        || Merged || Edit || SkipValidation;
}

public sealed record PushRequest
{
    /// <summary>
    /// Gerrit mode is the only mode in which Review is used; in Normal mode those options are
    /// ignored.
    /// </summary>
    public required PushMode Mode { get; init; }
    /// <summary>
    /// The same remote name is used for every repository in the batch, so each repo needs a remote
    /// with this name.
    /// </summary>
    public required string Remote { get; init; }
    /// <summary>Template like <c>refs/for/{branch}</c>, or empty to use <see cref="AbsoluteTargetRef"/>.
    /// The token <c>{branch}</c> stands for each repo's branch name —
    /// enabling "push to the <i>same</i> branch in each repo".</summary>
    public required string TargetRefTemplate { get; init; }
    /// <summary>
    /// When set, the {branch} token in TargetRefTemplate is filled from the repo's upstream branch
    /// rather than its current local branch name.
    /// </summary>
    public bool UseUpstreamBranchForTemplate { get; init; }
    /// <summary>
    /// Only consulted when TargetRefTemplate is empty; gives one fixed ref pushed to in every repo
    /// instead of a per-repo branch.
    /// </summary>
    public string? AbsoluteTargetRef { get; init; }
    /// <summary>
    /// Records the pushed branch as upstream, which later lets the template be filled from the
    /// upstream branch.
    /// </summary>
    public bool SetUpstream { get; init; }
    /// <summary>
    /// Force with lease refuses the push if the remote ref has moved since it was last fetched, so
    /// others' commits are not overwritten silently.
    /// </summary>
    public bool ForceWithLease { get; init; }
    /// <summary>
    /// Pushes tags along with the target ref.
    /// </summary>
    public bool PushTags { get; init; }
    /// <summary>Run the push without actually sending anything (<c>git push --dry-run</c>) — shows what
    /// would be transferred without modifying anything.</summary>
    public bool DryRun { get; init; }
    /// <summary><c>--atomic</c> — the push either fully succeeds for all refs or the remote
    /// rejects the whole set if any single ref fails (no partial state on the remote).</summary>
    public bool Atomic { get; init; }
    /// <summary><c>--no-thin</c> — send a full pack instead of a thin one.
    /// Only affects delta transfer, never what ends up on the remote.</summary>
    public bool NoThin { get; init; }
    /// <summary>
    /// Defaults to an empty option set, so a request built without review settings still has a
    /// non-null Review whose HasAny is false.
    /// </summary>
    public GerritReviewOptions Review { get; init; } = new();
    /// <summary>
    /// Extra push options passed alongside the Review options; defaults to empty so callers can
    /// enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> ExtraPushOptions { get; init; } = [];
}
