/*
 * Edits a repository's sparse-checkout settings in a dialog. The constructor and ApplyLoadedState
 * copy a SparseCheckoutState into observable properties, the user adds or removes patterns, and
 * Apply or Disable closes the dialog with a SparseCheckoutDialogResult. Typing a pattern, adding
 * or removing sets a flag, so a later state load does not overwrite those edits.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
namespace MultiGitGui.App.ViewModels.Dialogs;

/// <param name="Disable">Remove the sparse-checkout set entirely.</param>
/// <param name="Cone">Use cone mode (directory-based).</param>
/// <param name="Patterns">The pattern list to set.</param>
public sealed record SparseCheckoutDialogResult(bool Disable, bool Cone, IReadOnlyList<string> Patterns);

public sealed partial class SparseCheckoutDialogViewModel
    : DialogViewModelBase<SparseCheckoutDialogResult>
{
    private bool _hasUserEdited;

    public SparseCheckoutDialogViewModel(SparseCheckoutState state, string? suggestedDirectory, MultiGitGui.Ui.Localization.ILocalizationService localization)
    {
        Localization = localization;
        // A repository without sparse checkout starts in cone mode whatever IsConeMode says.
        Cone = state.IsConeMode || !state.IsEnabled;
        IsEnabled = state.IsEnabled;
        foreach (var p in state.Patterns)
        {
            Patterns.Add(p);
        }

        // Offer the currently selected directory as a convenient starting point.
        if (suggestedDirectory is { Length: > 0 } directory
            && !Patterns.Contains(directory, StringComparer.Ordinal))
        {
            // Assigns the backing field directly, so OnNewPatternChanged does not run and the
            // suggestion does not count as a user edit.
            _newPattern = directory;
        }
    }

    public MultiGitGui.Ui.Localization.ILocalizationService Localization { get; }

    /// <summary>Syncs from a freshly loaded state without clobbering in-progress edits.</summary>
    public void ApplyLoadedState(SparseCheckoutState state)
    {
        // Once the user has edited, a late-loaded state is ignored entirely, patterns included.
        if (_hasUserEdited)
        {
            return;
        }

        Cone = state.IsConeMode || !state.IsEnabled;
        IsEnabled = state.IsEnabled;
        Patterns.Clear();
        foreach (var p in state.Patterns)
        {
            Patterns.Add(p);
        }

        Validate();
        OnPropertyChanged(nameof(IsEnabled));
        OnPropertyChanged(nameof(Cone));
    }

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _cone = true;

    [ObservableProperty]
    private string _newPattern = string.Empty;

    [ObservableProperty]
    private string? _selectedPattern;

    [ObservableProperty]
    private string? _error;

    public ObservableCollection<string> Patterns { get; } = new();

    /// <summary>
    /// Apply needs no pending-pattern error, and at least one pattern unless sparse checkout is
    /// being turned off.
    /// </summary>
    public bool CanApply => Error is null && (Patterns.Count > 0 || !IsEnabled);

    private void Validate()
    {
        Error = null;
        var trimmed = NewPattern.Trim();
        // Only the text in the input box is checked here; patterns already in the list are not
        // revalidated.
        if (trimmed.Length > 0 && GitValidation.LooksLikeOption(trimmed))
        {
            Error = Localization.Get("SparsePatternInvalid");
        }

        OnPropertyChanged(nameof(CanApply));
        ApplyCommand.NotifyCanExecuteChanged();
        AddPatternCommand.NotifyCanExecuteChanged();
    }

    partial void OnNewPatternChanged(string value)
    {
        _hasUserEdited = true;
        Validate();
    }

    [RelayCommand]
    private void AddPattern()
    {
        _hasUserEdited = true;
        // Normalizes the input, for example " src\app\ " becomes "src/app".
        var pattern = NewPattern.Trim().Replace('\\', '/').Trim('/');
        if (pattern.Length == 0)
        {
            Error = Localization.Get("SparsePatternRequired");
            return;
        }

        if (GitValidation.LooksLikeOption(pattern))
        {
            Error = Localization.Get("SparsePatternInvalid");
            return;
        }

        // A duplicate is skipped silently, but the input box is still cleared below.
        if (!Patterns.Contains(pattern, StringComparer.Ordinal))
        {
            Patterns.Add(pattern);
        }

        // This setter runs OnNewPatternChanged, which validates again.
        NewPattern = string.Empty;
        // Adding a pattern turns sparse checkout on.
        IsEnabled = true;
        Validate();
    }

    [RelayCommand]
    private void RemovePattern()
    {
        _hasUserEdited = true;
        var selected = SelectedPattern;
        if (selected is not null)
        {
            Patterns.Remove(selected);
            SelectedPattern = null;
            Validate();
        }
    }

    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply()
    {
        // Disable in the result is the inverse of IsEnabled, and the patterns are copied into a
        // new array.
        Close(new SparseCheckoutDialogResult(!IsEnabled, Cone, [.. Patterns]));
    }

    [RelayCommand]
    private void Disable()
    {
        // Disabling always sends an empty pattern list, whatever the list holds.
        Close(new SparseCheckoutDialogResult(true, Cone, Array.Empty<string>()));
    }
}
