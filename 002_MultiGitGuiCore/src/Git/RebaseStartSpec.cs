using System.Diagnostics.CodeAnalysis;

namespace MultiGitGui.Core.Git;

/// <summary>
/// A validated <see cref="RebaseStartIntent"/>, checked against the capabilities of the Git build
/// it will run against.
/// </summary>
/// <remarks>
/// <para>This record carries a <em>prepared</em> rebase: its todo list and message files, if any,
/// already exist (for example from <see cref="RebaseTodoBuilder"/>).</para>
/// </remarks>
public sealed record RebaseStartSpec
{
    /// <summary>The checked-out branch being rebased, or <see langword="null"/> when detached.</summary>
    public string? TargetBranch { get; private init; }

    /// <summary>True for <c>--root</c>.</summary>
    public bool Root { get; private init; }

    /// <summary>The upstream revision, or <see langword="null"/> when <see cref="Root"/> is true.</summary>
    public string? Upstream { get; private init; }

    /// <summary>The <c>--onto</c> revision, or <see langword="null"/> when not given.</summary>
    public string? Onto { get; private init; }

    /// <summary>True for <c>--interactive</c>.</summary>
    public bool Interactive { get; private init; }

    /// <summary>The todo list to write instead of Git's default, or <see langword="null"/> for the default.</summary>
    public string? TodoContent { get; private init; }

    /// <summary>Commit-message files for this start. Present only for an interactive rebase.</summary>
    public IReadOnlyList<string> MessageFiles { get; private init; } = [];

    /// <summary>The three-way <c>--autostash</c> / <c>--no-autostash</c> / inherit choice.</summary>
    public GitSwitch Autostash { get; private init; }

    /// <summary>The three-way <c>--autosquash</c> / <c>--no-autosquash</c> / inherit choice.</summary>
    public GitSwitch Autosquash { get; private init; }

    /// <summary>The three-way <c>--rebase-merges</c> / <c>--no-rebase-merges</c> / inherit choice.</summary>
    public GitSwitch RebaseMerges { get; private init; }

    /// <summary>True for <c>--force-rebase</c> (<c>--no-ff</c>).</summary>
    public bool ForceReplay { get; private init; }

    /// <summary>True for <c>--keep-empty</c>.</summary>
    public bool KeepEmpty { get; private init; }

    /// <summary>How a commit that would become empty is handled.</summary>
    public RebaseEmptyPolicy EmptyPolicy { get; private init; }

    /// <summary>The three-way <c>--reapply-cherry-picks</c> / <c>--no-reapply-cherry-picks</c> / inherit choice.</summary>
    public GitSwitch ReapplyCherryPicks { get; private init; }

    /// <summary>The three-way <c>--update-refs</c> / <c>--no-update-refs</c> / inherit choice.</summary>
    public GitSwitch UpdateRefs { get; private init; }

    /// <summary>The three-way <c>--gpg-sign</c> / <c>--no-gpg-sign</c> / inherit choice.</summary>
    public GitSwitch GpgSign { get; private init; }

    /// <summary>What the committer date of a <c>squash</c> result records.</summary>
    public SquashDatePolicy SquashDate { get; private init; }

    /// <summary>
    /// The only way to get an instance is TryCreate, so every spec has passed validation.
    /// </summary>
    private RebaseStartSpec()
    {
    }

    /// <summary>
    /// Validates and normalizes the intent. Names and revisions that don't pass validation are
    /// collected into <paramref name="errors"/> rather than thrown.
    /// </summary>
    public static bool TryCreate(
        RebaseStartIntent intent,
        GitCapabilities capabilities,
        [NotNullWhen(true)] out RebaseStartSpec? spec,
        out IReadOnlyList<string> errors)
    {
        // Null arguments are programming errors and throw; bad user input is reported through
        // errors instead.
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(capabilities);

        var problems = new List<string>();

        // Whitespace-only input counts as absent, so a blank branch field means a detached rebase
        // rather than an invalid name.
        string? targetBranch = TrimOrNull(intent.TargetBranch);
        if (targetBranch is not null)
            AddIfInvalid(GitValidation.ValidateBranchName(targetBranch), problems);

        string? onto = TrimOrNull(intent.Onto);
        if (onto is not null)
            AddIfInvalid(GitValidation.ValidateRevision(onto), problems, "onto");

        // Upstream is trimmed before the root check so that a blank upstream does not conflict
        // with --root.
        string? upstream = TrimOrNull(intent.Upstream);
        if (intent.Root)
        {
            // <upstream> and --root are mutually exclusive.
            if (upstream is not null)
                problems.Add("A root rebase cannot also name an upstream.");
        }
        else
        {
            // Without --root an upstream is required; a null upstream goes to ValidateRevision,
            // whose result decides whether a missing upstream is reported.
            AddIfInvalid(GitValidation.ValidateRevision(upstream), problems, "upstream");
        }

        // A pre-written todo list and message files only exist for interactive rebases.
        if (intent.TodoContent is not null && !intent.Interactive)
            problems.Add("A pre-written todo list requires an interactive rebase.");
        // An empty list passes here, which is why MessageFiles defaults to an empty list and not
        // null.
        if (intent.MessageFiles.Count > 0 && !intent.Interactive)
            problems.Add("Message files require an interactive rebase.");

        // Only an explicit switch needs the newer Git; Inherit adds no flag, so it works on any
        // version.
        if (intent.UpdateRefs != GitSwitch.Inherit && !capabilities.SupportsUpdateRefs)
            problems.Add("Git 2.38 or later is required to pass --update-refs or --no-update-refs.");
        if (intent.ReapplyCherryPicks != GitSwitch.Inherit && !capabilities.SupportsReapplyCherryPicks)
            problems.Add("Git 2.31 or later is required to pass --reapply-cherry-picks.");

        // Every problem is collected before returning, so the user sees all errors at once instead
        // of fixing them one by one.
        if (problems.Count > 0)
        {
            // The out parameters are set on both paths; NotNullWhen(true) promises spec is
            // non-null only when this returns true.
            spec = null;
            errors = problems;
            return false;
        }

        spec = new RebaseStartSpec
        {
            TargetBranch = targetBranch,
            Root = intent.Root,
            Upstream = upstream,
            Onto = onto,
            Interactive = intent.Interactive,
            TodoContent = intent.TodoContent,
            MessageFiles = intent.MessageFiles,
            Autostash = intent.Autostash,
            Autosquash = intent.Autosquash,
            RebaseMerges = intent.RebaseMerges,
            ForceReplay = intent.ForceReplay,
            KeepEmpty = intent.KeepEmpty,
            EmptyPolicy = intent.EmptyPolicy,
            ReapplyCherryPicks = intent.ReapplyCherryPicks,
            UpdateRefs = intent.UpdateRefs,
            GpgSign = intent.GpgSign,
            SquashDate = intent.SquashDate,
        };
        // On success errors is empty, never null, so callers can read it without checking the
        // return value.
        errors = [];
        return true;
    }

    /// <summary>Builds the rebase request for this spec.</summary>
    public RebaseRequest ToRequest()
    {
        // A root rebase has no upstream, and the request takes an empty string for it instead of
        // null.
        return new RebaseRequest
        {
            Upstream = Upstream ?? "",
            Branch = TargetBranch,
            Onto = Onto,
            Root = Root,
            Interactive = Interactive,
            TodoContent = TodoContent,
            MessageFiles = MessageFiles,
            Autostash = Autostash,
            Autosquash = Autosquash,
            RebaseMerges = RebaseMerges,
            ForceReplay = ForceReplay,
            KeepEmpty = KeepEmpty,
            EmptyPolicy = EmptyPolicy,
            ReapplyCherryPicks = ReapplyCherryPicks,
            UpdateRefs = UpdateRefs,
            GpgSign = GpgSign,
            SquashDate = SquashDate,
        };
    }

    private static string? TrimOrNull(string? value)
    {
        // Trimming after the whitespace check means a padded name such as " main " is validated
        // and stored as "main".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static void AddIfInvalid(ValidationOutcome outcome, List<string> problems, string? field = null)
    {
        // A failed outcome with no message adds nothing, so it does not on its own make TryCreate
        // return false.
        if (!outcome.IsValid && !string.IsNullOrEmpty(outcome.Error))
            problems.Add(field is null ? outcome.Error : field + ": " + outcome.Error);
    }
}
