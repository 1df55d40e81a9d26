/*
 * Models an interactive-rebase plan with two types. The first is an immutable record of repository
 * state and option support captured for the plan. The second is an observable row that wraps one
 * commit. It tracks the row's chosen action, edited message and display flags, and turns them into
 * a RebaseCommitIntent. Changing the action refills the message when needed and raises change
 * notifications for the properties derived from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;

namespace MultiGitGui.App.ViewModels;

public sealed record RebaseFrozenPlan
{
    public required string HeadId { get; init; }

    public required string CurrentBranch { get; init; }

    public required string TargetBranch { get; init; }

    public required string UpstreamId { get; init; }

    public required string OntoId { get; init; }

    public required bool WorktreeDirty { get; init; }

    public required bool HasPublishedCommits { get; init; }

    public required int SignedCommitCount { get; init; }

    public required IReadOnlyList<string> CommitIds { get; init; }

    public required bool SupportsUpdateRefs { get; init; }

    public required bool SupportsReapplyCherryPicks { get; init; }
}

/// <summary>
/// Row view model for the interactive-rebase commit list. Seeded with the
/// first of its action choices and the commit's full message.
/// </summary>
public sealed partial class RebasePlanRowViewModel : ObservableObject
{
    [ObservableProperty]
    private RebaseActionChoice _selectedAction = null!;

    [ObservableProperty]
    private string? _newMessage;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isSigned;

    [ObservableProperty]
    private bool _isPublished;

    [ObservableProperty]
    private bool _isReplayCurrent;

    [ObservableProperty]
    private bool _isReplayDone;

    [NotifyPropertyChangedFor(nameof(CanChangeAction))]
    [ObservableProperty]
    private bool _isPlanLocked;

    [ObservableProperty]
    private string? _disabledReason;

    public RebasePlanRowViewModel(
        CommitInfo commit,
        IReadOnlyList<RebaseActionChoice> actionChoices)
    {
        Commit = commit;
        ActionChoices = actionChoices;
        // The first choice is the default, so an empty choice list throws here. Assigning the
        // field directly skips OnSelectedActionChanged during construction.
        _selectedAction = actionChoices[0];
        // A blank or whitespace body gives the summary alone. For example, Summary "Fix bug" with
        // Body "Details\n" gives "Fix bug\n\nDetails".
        FullMessage = string.IsNullOrWhiteSpace(commit.Body)
            ? commit.Summary
            : commit.Summary + "\n\n" + commit.Body.TrimEnd();
        _newMessage = FullMessage;
    }

    public CommitInfo Commit { get; }

    public string CommitId => Commit.Id;

    public string ShortId => Commit.ShortId;

    public string Summary => Commit.Summary;

    public string Author => Commit.AuthorName;

    /// <summary>
    /// Prefers the committer time and falls back to the author time when the committer time is
    /// null.
    /// </summary>
    public DateTimeOffset When => Commit.CommitterWhen ?? Commit.AuthorWhen;

    public string Refs => Commit.Refs.Length == 0
        ? string.Empty
        : string.Join(", ", Commit.Refs);

    public bool IsMerge => Commit.IsMerge;

    /// <summary>
    /// The commit's full message: its subject (<see cref="Summary"/>) and, when
    /// present, the body after a blank line. <see cref="NeedsNewMessage"/>
    /// decides when it pre-fills the editor.
    /// </summary>
    public string FullMessage { get; }

    public IReadOnlyList<RebaseActionChoice> ActionChoices { get; }

    public bool IsExternalAdd { get; init; }

    public RebaseTodoAction Action => SelectedAction.Action;

    public bool NeedsNewMessage => Action is RebaseTodoAction.Reword or RebaseTodoAction.Squash;

    /// <summary>
    /// Recomputed on each read. IsPlanLocked's attribute raises its change notification.
    /// </summary>
    public bool CanChangeAction => string.IsNullOrEmpty(DisabledReason) && !IsPlanLocked;

    public RebaseCommitIntent ToIntent()
    {
        // The edited message is sent only for reword or squash. For any other action it is null,
        // so edits made under that action are dropped.
        return new RebaseCommitIntent(
            CommitId,
            Action,
            NeedsNewMessage ? NewMessage : null,
            Summary);
    }

    partial void OnSelectedActionChanged(RebaseActionChoice value)
    {
        // Refills only a blank message, so text the user typed survives switching between actions.
        if (NeedsNewMessage && string.IsNullOrWhiteSpace(NewMessage))
            NewMessage = FullMessage;
        // NeedsNewMessage and Action are computed from SelectedAction, so bindings only refresh
        // through these explicit notifications.
        OnPropertyChanged(nameof(NeedsNewMessage));
        OnPropertyChanged(nameof(Action));
    }
}
