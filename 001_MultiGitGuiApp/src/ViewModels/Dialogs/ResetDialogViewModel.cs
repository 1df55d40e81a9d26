/*
 * Backs a reset dialog in which the user picks one of five mode flags and a revision; accepting
 * closes the dialog with a ResetChoice of the chosen mode and the trimmed revision. Each revision
 * edit is validated through GitValidation, its error is stored, and CanReset and the accept
 * command's enabled state are refreshed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Git;
using MultiGitGui.Ui.Localization;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed record ResetChoice(ResetMode Mode, string Revision);

public sealed partial class ResetDialogViewModel : DialogViewModelBase<ResetChoice>
{
    [ObservableProperty]
    private bool _soft;

    [ObservableProperty]
    private bool _mixed = true;

    [ObservableProperty]
    private bool _hard;

    [ObservableProperty]
    private bool _keep;

    [ObservableProperty]
    private bool _merge;

    [ObservableProperty]
    [NotNull]
    private string _revision = "HEAD";

    [ObservableProperty]
    private string? _error;

    public ResetDialogViewModel(
        IReadOnlyList<string> affectedRepositories,
        ILocalizationService localization,
        string? presetRevision = null)
    {
        AffectedRepositories = affectedRepositories;
        Localization = localization;
        if (!string.IsNullOrEmpty(presetRevision))
        {
            // Assigning the field skips OnRevisionChanged, so a preset revision is not validated
            // here and Error stays null.
            _revision = presetRevision;
        }
    }

    public ILocalizationService Localization { get; }
    public IReadOnlyList<string> AffectedRepositories { get; }

    public bool ShowHardWarning => Hard;

    /// <summary>
    /// A whitespace-only revision leaves Error null yet still disables accepting, because its
    /// trimmed length is zero.
    /// </summary>
    public bool CanReset => Error is null && Revision.Trim().Length > 0;

    /// <summary>
    /// Flags are checked in the order Soft, Hard, Keep, Merge, so Soft and Hard both true yields
    /// Soft; all false falls back to Mixed.
    /// </summary>
    private ResetMode Mode => Soft
        ? ResetMode.Soft
        : Hard
            ? ResetMode.Hard
            : Keep
                ? ResetMode.Keep
                : Merge
                    ? ResetMode.Merge
                    : ResetMode.Mixed;

    [RelayCommand(CanExecute = nameof(CanReset))]
    private void Accept() => Close(new ResetChoice(Mode, Revision.Trim()));

    [SuppressMessage("Style", "IDE0051", Justification = "Invoked by MVVM toolkit-generated property notifications.")]
    partial void OnRevisionChanged(string value)
    {
        // A blank revision clears the error instead of reporting it, since CanReset already
        // rejects it.
        Error = value.Trim().Length == 0 ? null : GitValidation.ValidateRevision(value).Error;
        OnPropertyChanged(nameof(CanReset));
        // The command does not re-query CanReset on its own, so the button state would go stale
        // without this call.
        AcceptCommand.NotifyCanExecuteChanged();
    }

    [SuppressMessage("Style", "IDE0051", Justification = "Invoked by MVVM toolkit-generated property notifications.")]
    partial void OnHardChanged(bool value) => OnPropertyChanged(nameof(ShowHardWarning));
}
