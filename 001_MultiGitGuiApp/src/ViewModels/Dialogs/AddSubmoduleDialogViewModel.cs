/*
 * Collects a submodule URL, path and optional branch and checks them after every edit. Each
 * property change reruns Validate. Validate stores the first failing check in Error, then
 * refreshes CanAccept and the accept command. Accept closes the dialog with trimmed values and
 * turns a blank branch into null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Git;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed record AddSubmoduleDialogResult(string Url, string Path, string? Branch);

public sealed partial class AddSubmoduleDialogViewModel : DialogViewModelBase<AddSubmoduleDialogResult>
{
	[ObservableProperty]
	private string _url = string.Empty;

	[ObservableProperty]
	private string _path = string.Empty;

	[ObservableProperty]
	private string _branch = string.Empty;

	[ObservableProperty]
	private string? _error;

	public AddSubmoduleDialogViewModel(ILocalizationService localization)
	{
		Localization = localization;
	}

	public ILocalizationService Localization { get; }

	/// <summary>
	/// Error starts as null before any edit, so the blank checks keep Accept disabled while the
	/// fields are still empty.
	/// </summary>
	public bool CanAccept => Error is null && Url.Trim().Length > 0 && Path.Trim().Length > 0;

	partial void OnUrlChanged(string value) => Validate();
	partial void OnPathChanged(string value) => Validate();
	partial void OnBranchChanged(string value) => Validate();

	private void Validate()
	{
		// Error is cleared first, and only the first failing check in this order is kept.
		Error = null;
		if (Url.Trim().Length == 0)
		{
			Error = Localization.Get("SubmoduleUrlRequired");
		}
		else if (Path.Trim().Length == 0)
		{
			Error = Localization.Get("SubmodulePathRequired");
		}
		else
		{
			ValidationOutcome pathResult = GitValidation.ValidateRelativePath(Path);
			if (!pathResult.IsValid)
			{
				Error = pathResult.Error;
			}
			else if (Branch.Trim().Length > 0)
			{
				ValidationOutcome branchResult = GitValidation.ValidateBranchName(Branch);
				if (!branchResult.IsValid)
				{
					Error = branchResult.Error;
				}
			}
		}

		// CanAccept is a computed property, so its change must be raised by hand.
		OnPropertyChanged(nameof(CanAccept));
		AcceptCommand.NotifyCanExecuteChanged();
	}

	[RelayCommand(CanExecute = nameof(CanAccept))]
	private void Accept()
	{
		Close(new AddSubmoduleDialogResult(
			Url.Trim(),
			Path.Trim(),
			string.IsNullOrWhiteSpace(Branch) ? null : Branch.Trim()));
	}
}
