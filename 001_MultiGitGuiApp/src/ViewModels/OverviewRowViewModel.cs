/*
 * Row view models for the flattened overview list. The abstract base supplies neutral defaults for
 * every column a row can bind to, so one template can show any kind of row. Three sealed kinds
 * override only what applies to them: repository rows mirror a status view model and relay its
 * notifications, commit rows show one unpushed commit, and message rows show a line of text. Every
 * row exposes the repository it belongs to as Owner.
 */
using System.ComponentModel;
using MultiGitGui.Core.Models;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// Defaults are empty strings, zero counts, false flags, null optional text and the None or Idle
/// states. HasConflicts and IsDirty are derived from the counts, so both are false under these
/// defaults.
/// </summary>
public abstract class OverviewRowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public abstract RepositoryStatusViewModel Owner { get; }
    public virtual string RepositoryPath => Owner.RepositoryPath;
    public virtual string DisplayName => string.Empty;

    public virtual string CommitAuthorName => string.Empty;
    public virtual string CommitAuthorEmail => string.Empty;
    public virtual string CommitDate => string.Empty;
    public virtual string CommitTime => string.Empty;
    public virtual string CommitWhenLabel => string.Empty;
    public virtual string CommitShortId => string.Empty;
    public virtual string CommitId => string.Empty;

    public virtual bool IsRepositoryRow => false;
    public virtual bool IsCommitRow => false;
    public virtual bool IsMessageRow => false;

    public virtual bool HasChildren => false;
    public virtual bool IsExpanded => false;
    /// <summary>
    /// Repository rows have an indent of 0 and every other row is indented by 16.
    /// </summary>
    public virtual double Indent => IsRepositoryRow ? 0 : 16;

    public virtual string BranchLabel => string.Empty;
    public virtual string UpstreamLabel => string.Empty;
    public virtual int Ahead => 0;
    public virtual int Behind => 0;
    public virtual int StagedCount => 0;
    public virtual int UnstagedCount => 0;
    public virtual int UntrackedCount => 0;
    public virtual int ConflictCount => 0;
    public virtual int StashCount => 0;
    public virtual bool HasConflicts => ConflictCount > 0;
    public virtual bool IsDirty => StagedCount + UnstagedCount + UntrackedCount > 0;
    public virtual bool IsFaulted => false;
    public virtual string? Error => null;
    public virtual RepositoryInterruptState Interrupt => RepositoryInterruptState.None;
    public virtual bool IsInterrupted => Interrupt != RepositoryInterruptState.None;
    public virtual string? InterruptLabel => null;
    public virtual string LastCommitSummary => string.Empty;
    public virtual string LastCommitAuthor => string.Empty;
    public virtual DateTimeOffset? LastCommitWhen => null;
    public virtual RepositoryOperationState OperationState => RepositoryOperationState.Idle;
    public virtual bool IsRefreshing => false;
    public virtual bool IsUnpushedLoading => false;
    public virtual bool HasLfsWarning => false;
    public virtual string? LfsWarning => null;
    public virtual string Tooltip => RepositoryPath;

    /// <summary>
    /// Does nothing for rows that cannot expand.
    /// </summary>
    public virtual void ToggleExpanded()
    {
    }
}

/// <summary>
/// Forwards every displayed property to one status view model. This includes HasConflicts and
/// IsDirty, which come from Status rather than from the base class's counts.
/// </summary>
public sealed class OverviewRepositoryRowViewModel : OverviewRowViewModel
{
    public OverviewRepositoryRowViewModel(RepositoryStatusViewModel status)
    {
        Status = status ?? throw new ArgumentNullException(nameof(status));
        // Every status change is relayed under the same name, which works because each displayed
        // property here reads the status property of the same name.
        Status.PropertyChanged += OnStatusPropertyChanged;
    }

    public RepositoryStatusViewModel Status { get; }
    public override RepositoryStatusViewModel Owner => Status;
    public override bool IsRepositoryRow => true;
    public override bool HasChildren => Status.HasChildren;
    public override bool IsExpanded => Status.IsExpanded;
    public override string DisplayName => Status.DisplayName;
    public override string BranchLabel => Status.BranchLabel;
    public override string UpstreamLabel => Status.UpstreamLabel;
    public override int Ahead => Status.Ahead;
    public override int Behind => Status.Behind;
    public override int StagedCount => Status.StagedCount;
    public override int UnstagedCount => Status.UnstagedCount;
    public override int UntrackedCount => Status.UntrackedCount;
    public override int ConflictCount => Status.ConflictCount;
    public override int StashCount => Status.StashCount;
    public override bool HasConflicts => Status.HasConflicts;
    public override bool IsDirty => Status.IsDirty;
    public override bool IsFaulted => Status.IsFaulted;
    public override string? Error => Status.Error;
    public override RepositoryInterruptState Interrupt => Status.Interrupt;
    public override bool IsInterrupted => Status.IsInterrupted;
    public override string? InterruptLabel => Status.InterruptLabel;
    public override string LastCommitSummary => Status.LastCommitSummary;
    public override string LastCommitAuthor => Status.LastCommitAuthor;
    public override DateTimeOffset? LastCommitWhen => Status.LastCommitWhen;
    public override RepositoryOperationState OperationState => Status.OperationState;
    public override bool IsRefreshing => Status.IsRefreshing;
    public override bool IsUnpushedLoading => Status.IsUnpushedLoading;
    public override bool HasLfsWarning => Status.HasLfsWarning;
    public override string? LfsWarning => Status.LfsWarning;
    public override string Tooltip => Status.Tooltip;

    /// <summary>
    /// Expansion state lives on Status; the flattener rebuilds this repository's children when
    /// Status reports an IsExpanded change.
    /// </summary>
    public override void ToggleExpanded()
    {
        Status.ToggleExpanded();
    }

    private void OnStatusPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty name means all properties changed, so it is re-raised as string.Empty
        // and bindings on this row refresh everything.
        if (string.IsNullOrEmpty(e.PropertyName))
        {
            OnPropertyChanged(string.Empty);
            return;
        }

        OnPropertyChanged(e.PropertyName);
    }
}

/// <summary>
/// Shows one commit under its owner; a missing author email is shown as an empty string.
/// </summary>
public sealed class OverviewCommitRowViewModel : OverviewRowViewModel
{
    public OverviewCommitRowViewModel(RepositoryStatusViewModel owner, CommitInfo commit)
    {
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        Commit = commit ?? throw new ArgumentNullException(nameof(commit));
    }

    public override RepositoryStatusViewModel Owner { get; }
    public CommitInfo Commit { get; }
    public override string DisplayName => Commit.Summary;
    public override bool IsCommitRow => true;
    public override string CommitAuthorName => Commit.AuthorName;
    public override string CommitAuthorEmail => Commit.AuthorEmail ?? string.Empty;
    /// <summary>
    /// The author time is converted to local time and formatted with the invariant culture: a
    /// four-digit year, month and day joined by dashes, and a 24-hour hour and minute.
    /// </summary>
    public override string CommitDate => Commit.AuthorWhen.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    public override string CommitTime => Commit.AuthorWhen.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    public override string CommitWhenLabel => CommitDate + " " + CommitTime;
    public override string CommitShortId => Commit.ShortId;
    public override string CommitId => Commit.Id;

    /// <summary>
    /// Lists the repository path, summary, author with email in angle brackets, local date and
    /// time, and full commit id. A null email leaves the brackets empty, because concatenating null
    /// adds nothing.
    /// </summary>
    public override string Tooltip =>
        string.Join(
            Environment.NewLine,
            Owner.RepositoryPath,
            Commit.Summary,
            Commit.AuthorName + " <" + Commit.AuthorEmail + ">",
            CommitDate + " " + CommitTime,
            Commit.Id);
}

/// <summary>
/// Shows a line of text under its owner, such as a loading notice or a count of commits not loaded.
/// </summary>
public sealed class OverviewMessageRowViewModel : OverviewRowViewModel
{
    public OverviewMessageRowViewModel(RepositoryStatusViewModel owner, string message)
    {
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        // A null, empty or whitespace message throws ArgumentException rather than
        // ArgumentNullException, because IsNullOrWhiteSpace treats null as blank.
        Message = string.IsNullOrWhiteSpace(message)
            ? throw new ArgumentException("A row message is required.", nameof(message))
            : message;
    }

    public override RepositoryStatusViewModel Owner { get; }
    public string Message { get; }
    public override string DisplayName => Message;
    public override bool IsMessageRow => true;
    public override string Tooltip => Owner.RepositoryPath + Environment.NewLine + Message;
}
