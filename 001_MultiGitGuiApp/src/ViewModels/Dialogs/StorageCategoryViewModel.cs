/*
 * Holds one storage category's name and effective path for a dialog, with an editable override
 * path that notifies bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class StorageCategoryViewModel : ObservableObject
{
	public required StorageCategory Category { get; init; }
	public required string DisplayName { get; init; }
	public required string EffectivePath { get; init; }

	/// <summary>
	/// The toolkit source generator turns this field into an OverridePath property that raises
	/// change notifications, starting as an empty string.
	/// </summary>
	[ObservableProperty]
	private string _overridePath = string.Empty;
}
