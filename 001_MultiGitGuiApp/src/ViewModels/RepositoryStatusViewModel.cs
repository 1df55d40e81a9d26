/*
 * Holds one repository's latest status snapshot and derives the row's display values from it, such
 * as the branch label, badge, tooltip and counts. Each new snapshot raises a change notification
 * for every property at once. It also keeps the list of commits that are ahead of upstream, along
 * with a key made of the upstream, the ahead count and the head commit it was fetched for. Callers
 * record that key with RecordUnpushedSnapshot and can compare a later snapshot with
 * HasFreshUnpushed. SetUnpushedCommits and ToggleExpanded together decide whether the
 * unpushed-commit expander is open.
 */
using MultiGitGui.Ui.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;

namespace MultiGitGui.App.ViewModels;

/// <summary>One observable repository row with branch, tracking, dirty, and partial-run state.</summary>
public sealed partial class RepositoryStatusViewModel : ObservableObject
{
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Set by ToggleExpanded so that SetUnpushedCommits stops auto-expanding the row.
    /// CollapseAfterEmptyResult clears it, so the next non-empty list expands the row again.
    /// </summary>
    private bool _expansionTouchedByUser;
    /// <summary>
    /// Null means no key has been recorded, or that the list was cleared or came back empty.
    /// RecordUnpushedSnapshot stores a null upstream or head as an empty string.
    /// </summary>
    private (string Upstream, int Ahead, string HeadCommitId)? _unpushedFetchKey;

    [ObservableProperty]
    private RepoStatusSnapshot? _snapshot;

    [ObservableProperty]
    private RepositoryOperationState _operationState = RepositoryOperationState.Idle;

    [ObservableProperty]
    private bool _isRefreshing;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isUnpushedLoading;

    private IReadOnlyList<CommitInfo> _unpushedCommits = [];

    public RepositoryStatusViewModel(RepositoryEntry entry, string projectName, ILocalizationService localization)
    {
        _localization = localization;
        Entry = entry;
        ProjectName = projectName;
        DisplayName = entry.EffectiveName;
    }

    public RepositoryEntry Entry { get; }

    public string RepositoryPath => Entry.Path;

    public string ProjectName { get; }

    /// <summary>True when a warning has been set for this repository.</summary>
    public bool HasLfsWarning { get; private set; }

    /// <summary>Stored warning text shared by the badge tooltip and the repository row tooltip.</summary>
    public string? LfsWarning { get; private set; }

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private bool _isIncludedInBatch = true;

    public event EventHandler? BatchInclusionChanged;

    /// <summary>True when the row should currently show an unpushed-commit expander surface.</summary>
    public bool HasChildren => Ahead > 0 && (UnpushedCommits.Count > 0 || IsUnpushedLoading);

    public IReadOnlyList<CommitInfo> UnpushedCommits => _unpushedCommits;

    /// <summary>
    /// An empty property name tells bindings that every property changed, which covers all the
    /// computed properties that read Snapshot.
    /// </summary>
    partial void OnSnapshotChanged(RepoStatusSnapshot? value) => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Passes each change of the batch checkbox on to subscribers as a plain event.
    /// </summary>
    partial void OnIsIncludedInBatchChanged(bool value) => BatchInclusionChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// HasChildren reads IsUnpushedLoading, so it has to be re-announced whenever loading starts or
    /// stops.
    /// </summary>
    partial void OnIsUnpushedLoadingChanged(bool value) => OnPropertyChanged(nameof(HasChildren));

    public void Apply(RepoStatusSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Snapshot = snapshot;
    }

    public bool HasFreshUnpushed(RepoStatusSnapshot snapshot)
    {
        // Returns true only when a key exists and the ahead count, upstream and head all match
        // ordinally. A null head on the snapshot is compared as an empty string, the same way
        // RecordUnpushedSnapshot stores it.
        return _unpushedFetchKey is var (upstream, ahead, headCommitId)
            && ahead == snapshot.Ahead
            && string.Equals(upstream, snapshot.Upstream, StringComparison.Ordinal)
            && string.Equals(headCommitId, snapshot.HeadCommitId ?? string.Empty, StringComparison.Ordinal);
    }

    public void RecordUnpushedSnapshot(RepoStatusSnapshot snapshot)
    {
        _unpushedFetchKey = (snapshot.Upstream ?? string.Empty, snapshot.Ahead, snapshot.HeadCommitId ?? string.Empty);
    }

    public void SetUnpushedCommits(IReadOnlyList<CommitInfo> commits)
    {
        ArgumentNullException.ThrowIfNull(commits);
        // When the repository is not ahead, any incoming commits are thrown away so the list can
        // only become empty.
        if (Ahead <= 0)
        {
            commits = [];
        }

        // Compares the commits by id and in order: a current list of [a,b] against [a,b] is the
        // same, but against [b,a] or [a] it is not. When they are the same, no notification is
        // raised, but an empty result still resets the expansion state.
        if (SameCommits(commits))
        {
            if (commits.Count == 0)
            {
                CollapseAfterEmptyResult();
            }

            return;
        }

        // Opens the row automatically for a non-empty list unless the user has already toggled it.
        _unpushedCommits = commits;
        if (commits.Count == 0)
        {
            CollapseAfterEmptyResult();
        }
        else if (!_expansionTouchedByUser)
        {
            IsExpanded = true;
        }

        OnPropertyChanged(nameof(UnpushedCommits));
        OnPropertyChanged(nameof(HasChildren));
    }

    public void ClearUnpushedCommits()
    {
        // Returns early when the list is already empty and collapsed, which also leaves the fetch
        // key as it was.
        if (UnpushedCommits.Count == 0 && !IsExpanded)
        {
            return;
        }

        _unpushedCommits = [];
        _unpushedFetchKey = null;
        IsExpanded = false;
        OnPropertyChanged(nameof(UnpushedCommits));
        OnPropertyChanged(nameof(HasChildren));
    }

    public void ToggleExpanded()
    {
        // Toggling does nothing when there is nothing to show. When it does toggle, it records the
        // choice so later results don't override it.
        if (!HasChildren)
        {
            return;
        }

        _expansionTouchedByUser = true;
        IsExpanded = !IsExpanded;
    }

    private void CollapseAfterEmptyResult()
    {
        // Clearing the key makes HasFreshUnpushed return false, so the next check will fetch
        // again. Resetting the user flag lets a later non-empty list auto-expand the row.
        _unpushedFetchKey = null;
        _expansionTouchedByUser = false;
        IsExpanded = false;
    }

    private bool SameCommits(IReadOnlyList<CommitInfo> next)
    {
        var current = UnpushedCommits;
        if (current.Count != next.Count)
        {
            return false;
        }

        for (var index = 0; index < current.Count; index++)
        {
            if (!string.Equals(current[index].Id, next[index].Id, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    public void SetLfsWarning(bool hasWarning, string? message)
    {
        HasLfsWarning = hasWarning;
        // The message is kept only while a warning is set. Tooltip is notified as well because it
        // appends the warning text.
        LfsWarning = hasWarning ? message : null;
        OnPropertyChanged(nameof(HasLfsWarning));
        OnPropertyChanged(nameof(LfsWarning));
        OnPropertyChanged(nameof(Tooltip));
    }

    /// <summary>Refreshes computed text after a culture change.</summary>
    public void RefreshLocalizedProperties() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// The faulted case is checked before the detached one. A detached head shows its short id in
    /// parentheses, or the localized detached word when the short id is empty. When there is no
    /// snapshot, the label is a dash.
    /// </summary>
    public string BranchLabel => Snapshot switch
    {
        { IsFaulted: true } => "!",
        { IsDetached: true } => $"({(Snapshot.HeadShort.Length > 0 ? Snapshot.HeadShort : _localization.Get("OverviewDetached"))})",
        { } => Snapshot.BranchLabel,
        _ => "—"
    };

    public string UpstreamLabel => Snapshot?.Upstream ?? string.Empty;

    public int Ahead => Snapshot?.Ahead ?? 0;

    public int Behind => Snapshot?.Behind ?? 0;

    public int StagedCount => Snapshot?.StagedCount ?? 0;

    public int UnstagedCount => Snapshot?.UnstagedCount ?? 0;

    public int UntrackedCount => Snapshot?.UntrackedCount ?? 0;

    public int ConflictCount => Snapshot?.ConflictCount ?? 0;

    public int StashCount => Snapshot?.StashCount ?? 0;

    public bool HasConflicts => ConflictCount > 0;

    public bool IsDirty => StagedCount + UnstagedCount + UntrackedCount > 0;

    public bool IsFaulted => Snapshot?.IsFaulted == true;

    public string? Error => Snapshot?.Error;

    public RepositoryInterruptState Interrupt => Snapshot?.Interrupt ?? RepositoryInterruptState.None;

    public bool IsInterrupted => Interrupt != RepositoryInterruptState.None;

    /// <summary>
    /// Any interrupt value not listed here falls back to the merge text.
    /// </summary>
    public string? InterruptLabel => Interrupt switch
    {
        RepositoryInterruptState.None => null,
        RepositoryInterruptState.Merge => _localization.Get("InterruptMerge"),
        RepositoryInterruptState.Rebase => _localization.Get("InterruptRebase"),
        RepositoryInterruptState.CherryPick => _localization.Get("InterruptCherryPick"),
        RepositoryInterruptState.Revert => _localization.Get("InterruptRevert"),
        RepositoryInterruptState.Bisect => _localization.Get("InterruptBisect"),
        RepositoryInterruptState.ApplyMailbox => _localization.Get("InterruptApply"),
        _ => _localization.Get("InterruptMerge"),
    };

    public string LastCommitSummary => Snapshot?.LastCommitSummary ?? string.Empty;

    public string LastCommitAuthor => Snapshot?.LastCommitAuthor ?? string.Empty;

    public DateTimeOffset? LastCommitWhen => Snapshot?.LastCommitTime;

    /// <summary>Compact status badge, for example <c>↑3 ↓1 ●5 ⚠0</c>.</summary>
    public string BadgeText
    {
        get
        {
            if (Snapshot is null)
            {
                return string.Empty;
            }

            if (Snapshot.IsFaulted)
            {
                return "!";
            }

            // Zero counts are left out of the badge. For example, ahead 3, behind 0, staged 2,
            // unstaged 1, untracked 2 and no conflicts gives "↑3 ●5". A repository that is clean
            // and in sync gives an empty string.
            var parts = new List<string>(4);
            if (Ahead > 0)
            {
                parts.Add($"↑{Ahead}");
            }

            if (Behind > 0)
            {
                parts.Add($"↓{Behind}");
            }

            var dirty = StagedCount + UnstagedCount + UntrackedCount;
            if (dirty > 0)
            {
                parts.Add($"●{dirty}");
            }

            if (ConflictCount > 0)
            {
                parts.Add($"⚠{ConflictCount}");
            }

            return string.Join(" ", parts);
        }
    }

    public string Tooltip
    {
        get
        {
            // The path is always the first line and the LFS warning, when present, is always the
            // last. A missing snapshot adds nothing else, and a faulted one adds only its error.
            var lines = new List<string> { RepositoryPath };
            if (Snapshot is null)
            {
                AddLfsWarning(lines);
                return string.Join('\n', lines);
            }

            if (Snapshot.IsFaulted)
            {
                lines.Add(Snapshot.Error ?? string.Empty);
                AddLfsWarning(lines);
                return string.Join('\n', lines);
            }

            lines.Add(BranchLabel);
            // The upstream line is added only when an upstream is set. Under it, the
            // stale-tracking note takes precedence over the last-fetch time, which is shown in
            // local time using the short "g" format.
            if (UpstreamLabel.Length > 0)
            {
                lines.Add($"→ {UpstreamLabel}  ↑{Ahead} ↓{Behind}");
                if (Snapshot.RemoteTrackingIsStale)
                {
                    lines.Add(_localization.Get("RefsRemoteTrackingStale"));
                }
                else if (Snapshot.LastSuccessfulFetchUtc is { } fetchTime)
                {
                    lines.Add(_localization.Format("RefsLastFetch", fetchTime.ToLocalTime().ToString("g")));
                }
            }

            lines.Add(IsDirty
                ? $"{_localization.Get("ChangesStaged")} {StagedCount} · {_localization.Get("ChangesUnstaged")} {UnstagedCount} · {_localization.Get("ChangesUntracked")} {UntrackedCount}"
                : _localization.Get("OverviewClean"));
            if (IsInterrupted)
            {
                lines.Add(_localization.Format("InterruptTitle", InterruptLabel));
            }

            AddLfsWarning(lines);

            return string.Join('\n', lines);
        }
    }

    private void AddLfsWarning(List<string> lines)
    {
        if (LfsWarning is { Length: > 0 } warning)
        {
            lines.Add(warning);
        }
    }

    /// <summary>
    /// Builds the immutable target used by a batch operation against this repository.
    /// </summary>
    public BatchTarget ToTarget() => new()
    {
        RepositoryPath = RepositoryPath,
        RepositoryName = DisplayName,
        RemoteOverride = Entry.RemoteOverride,
        TemplateOverride = Entry.ReviewRefTemplateOverride
    };
}
