/*
 * Collects a path, branch and start point for a new worktree and closes with an
 * AddWorktreeDialogResult built from trimmed values. Edits to the path, branch, create-branch or
 * detach options re-run validation. Each pass sets at most one Error, then refreshes CanAccept and
 * the Accept command's can-execute state.
 */
using MultiGitGui.App.Services;
using MultiGitGui.Core.Git;
using MultiGitGui.Ui.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// Validation and option state for adding one worktree to the primary repository.
/// </summary>
public sealed partial class AddWorktreeDialogViewModel : DialogViewModelBase<AddWorktreeDialogResult>
{
	private readonly IDialogService _dialogs;

	public AddWorktreeDialogViewModel(
		IDialogService dialogs,
		IReadOnlyList<string> existingBranches,
		string defaultStartPoint,
		ILocalizationService localization)
	{
		_dialogs = dialogs;
		Localization = localization;
		ExistingBranches = existingBranches;
		// Assigns the backing field directly, so no change handler runs. Validate is not called
		// here, so Error starts null while CanAccept stays false until a path is typed.
		_startPoint = defaultStartPoint ?? string.Empty;
		_createBranch = true;
	}

	public ILocalizationService Localization { get; }

	public IReadOnlyList<string> ExistingBranches { get; }

	[ObservableProperty]
	private string _worktreePath = string.Empty;

	[ObservableProperty]
	private string _branch = string.Empty;

	[ObservableProperty]
	private string _startPoint = string.Empty;

	[ObservableProperty]
	private bool _createBranch = true;

	[ObservableProperty]
	private bool _detach;

	[ObservableProperty]
	private string? _error;

	/// <summary>
	/// CanAccept is computed, so Validate raises its change notice by hand. With Detach and
	/// CreateBranch both false, a non-empty path alone passes, even with an empty branch.
	/// </summary>
	public bool CanAccept => Error is null
		&& WorktreePath.Trim().Length > 0
		&& (Detach || Branch.Trim().Length > 0 || !CreateBranch);

	partial void OnWorktreePathChanged(string value) => Validate();
	partial void OnBranchChanged(string value) => Validate();
	partial void OnCreateBranchChanged(bool value) => Validate();

	partial void OnDetachChanged(bool value)
	{
		// Turning detach on clears CreateBranch, whose own handler validates once before the call
		// below.
		if (value)
			CreateBranch = false;
		Validate();
	}

	/// <summary>
	/// Checks run in order and the first match wins: empty path, existing non-empty directory, a
	/// branch name check when a name is typed, and last a missing name when a new branch must be
	/// created. A path that does not exist yet is accepted.
	/// </summary>
	private void Validate()
	{
		Error = null;
		var path = WorktreePath.Trim();
		if (path.Length == 0)
		{
			Error = Localization.Get(Resources.ResourceKey.WorktreePathRequired);
		}
		else if (Directory.Exists(path) && HasEntries(path))
		{
			Error = Localization.Get(Resources.ResourceKey.WorktreePathNotEmpty);
		}
		else if (!Detach && CreateBranch && Branch.Trim().Length > 0)
		{
			var branchOutcome = GitValidation.ValidateBranchName(Branch);
			if (!branchOutcome.IsValid)
				Error = branchOutcome.Error;
		}
		else if (!Detach && !CreateBranch && Branch.Trim().Length > 0)
		{
			var branchOutcome = GitValidation.ValidateBranchName(Branch);
			if (!branchOutcome.IsValid)
				Error = branchOutcome.Error;
		}
		else if (!Detach && Branch.Trim().Length == 0 && CreateBranch)
		{
			Error = Localization.Get(Resources.ResourceKey.WorktreeBranchRequired);
		}

		OnPropertyChanged(nameof(CanAccept));
		AcceptCommand.NotifyCanExecuteChanged();
	}

	private static bool HasEntries(string path)
	{
		try
		{
			return Directory.EnumerateFileSystemEntries(path).Any();
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
		{
			// An unreadable directory counts as empty, so it does not block the dialog.
			return false;
		}
	}

	[RelayCommand]
	private async Task BrowseAsync()
	{
		var selected = await _dialogs.PickFolderAsync(
			Localization.Get(Resources.ResourceKey.WorktreePath),
			WorktreePath);
		// A cancelled or empty pick keeps the current path.
		if (selected is { Length: > 0 })
			WorktreePath = selected;
	}

	[RelayCommand(CanExecute = nameof(CanAccept))]
	private void Accept()
	{
		// Blank branch and start point become null, and CreateBranch is reported false whenever
		// Detach is on.
		Close(new AddWorktreeDialogResult(
				WorktreePath.Trim(),
				string.IsNullOrWhiteSpace(Branch) ? null : Branch.Trim(),
				string.IsNullOrWhiteSpace(StartPoint) ? null : StartPoint.Trim(),
				CreateBranch && !Detach,
				Detach));
	}
}
