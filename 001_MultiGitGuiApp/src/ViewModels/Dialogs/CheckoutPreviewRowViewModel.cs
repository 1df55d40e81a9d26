/*
 * Shows what checking out a branch would do in one repository and gathers the remote, skip and
 * create choices into a CheckoutDecision. Plan is recomputed from the candidate and the current
 * choices. Changes to SelectedRemote or CreateFromHead re-announce it.
 */
using MultiGitGui.App.Resources;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// Per-repository preview and options for checking out one branch in the
/// multi-repository scope. Dirty repositories still receive a branch
/// decision.
/// </summary>
public sealed partial class CheckoutPreviewRowViewModel : ObservableObject
{
	public required CheckoutCandidate Candidate { get; init; }

	public required string RepositoryName { get; init; }

	public required string BranchName { get; init; }

	public required ILocalizationService Localization { get; init; }

	public IReadOnlyList<string> RemoteChoices => Candidate.RemotesWithBranch;

	public bool NeedsRemoteChoice => Candidate.IsAmbiguous;

	public bool IsDirty => Candidate.IsDirty;

	[ObservableProperty]
	private string? _selectedRemote;

	[ObservableProperty]
	private bool _skip;

	[ObservableProperty]
	private bool _createFromHead;

	public string Plan
	{
		// Earlier checks take precedence in this order: error text, current branch, an interrupted
		// operation, conflicts, an existing local branch, a remote choice, and finally create or
		// missing. Example: an ambiguous candidate with SelectedRemote "origin" and branch "dev"
		// shows the remote state for "origin/dev". With no remote picked, it shows the ambiguous
		// state.
		get
		{
			var blocked = Candidate.Error;
			if (blocked is not null)
				return Localization.Format(ResourceKey.CheckoutStateBlocked, blocked);
			if (Candidate.IsCurrentBranch)
				return Localization.Get(ResourceKey.CheckoutStateCurrent);
			if (Candidate.Interrupt != RepositoryInterruptState.None)
				return Localization.Format(ResourceKey.CheckoutStateBlocked, Candidate.Interrupt.ToString());
			if (Candidate.HasConflicts)
				return Localization.Format(ResourceKey.CheckoutStateBlocked, Localization.Get(ResourceKey.ChangesConflicts));
			if (Candidate.HasLocalBranch)
				return Localization.Get(ResourceKey.CheckoutStateLocal);
			if (Candidate.IsAmbiguous)
			{
				return SelectedRemote is { Length: >0 } remote ?
					Localization.Format(ResourceKey.CheckoutStateRemote, remote + "/" + BranchName) :
					Localization.Get(ResourceKey.CheckoutStateAmbiguous);
			}
			if (Candidate.RemotesWithBranch.Count == 1)
				return Localization.Format(ResourceKey.CheckoutStateRemote, Candidate.RemotesWithBranch[0] + "/" + BranchName);
			return CreateFromHead
				? Localization.Get(ResourceKey.CheckoutStateCreate)
				: Localization.Get(ResourceKey.CheckoutStateMissing);
		}
	}

	/// <summary>
	/// Plan is computed, so changes to the inputs it reads must be announced; Skip does not affect
	/// Plan.
	/// </summary>
	partial void OnSelectedRemoteChanged(string? value) => OnPropertyChanged(nameof(Plan));
	partial void OnCreateFromHeadChanged(bool value) => OnPropertyChanged(nameof(Plan));

	/// <summary>
	/// TrackRemote carries SelectedRemote as set, which stays null unless a remote was picked.
	/// </summary>
	public CheckoutDecision ToDecision() => new()
	{
		RepositoryPath = Candidate.RepositoryPath,
		TrackRemote = SelectedRemote,
		Skip = Skip,
		CreateFromHead = CreateFromHead
	};
}
