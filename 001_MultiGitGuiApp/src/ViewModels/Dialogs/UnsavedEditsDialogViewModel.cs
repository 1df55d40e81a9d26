/*
 * Asks whether to save, discard or keep unsaved diff-editor edits, using fixed localized text, and
 * closes with the matching UnsavedEditsChoice.
 */
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class UnsavedEditsDialogViewModel : DialogViewModelBase<UnsavedEditsChoice>
{
    public UnsavedEditsDialogViewModel(ILocalizationService localization)
    {
        Localization = localization;
    }

    public ILocalizationService Localization { get; }

    public string Title => Localization.Get("DiffEditorUnsavedTitle");

    public string Message => Localization.Get("DiffEditorUnsavedMessage");

    [RelayCommand]
    private void Save() => Close(UnsavedEditsChoice.Save);

    [RelayCommand]
    private void Discard() => Close(UnsavedEditsChoice.Discard);

    /// <summary>
    /// This override makes dismissal report Cancel rather than the base class's default enum value.
    /// </summary>
    protected override void Cancel() => Close(UnsavedEditsChoice.Cancel);
}
