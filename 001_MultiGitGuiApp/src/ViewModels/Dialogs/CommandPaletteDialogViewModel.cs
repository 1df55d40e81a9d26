/*
 * Filters a fixed list of palette commands against the typed query, ranks the fuzzy matches,
 * preselects one and closes the dialog with the chosen command's id. Each query change rebuilds
 * the match list and selection, and each selection change re-evaluates whether Accept is enabled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;
namespace MultiGitGui.App.ViewModels.Dialogs;
public sealed partial class CommandPaletteDialogViewModel : DialogViewModelBase<string>
{
    private readonly IReadOnlyList<PaletteCommand> _commands;
    [ObservableProperty]
    private PaletteMatch? _selectedMatch;

    public RangeObservableCollection<PaletteMatch> Matches { get; } = new();

    [ObservableProperty]
    private string _query = string.Empty;

    public CommandPaletteDialogViewModel(IReadOnlyList<PaletteCommand> commands, ILocalizationService localization)
    {
        _commands = commands;
        // Must be assigned before Rebuild runs, because Rebuild resolves display names through it.
        Localization = localization;
        Rebuild();
    }

    public ILocalizationService Localization { get; }

    public bool CanAccept => SelectedMatch?.Command is { Available: true };

    [RelayCommand(CanExecute = nameof(CanAccept))]
    private void Accept()
    {
        if (SelectedMatch?.Command is { Available: true } match) Close(match.Id);
    }

    private void Rebuild()
    {
        var results = new List<PaletteMatch>();
        foreach (var command in _commands)
        {
            var displayName = Localization.Get(command.LocalizationKey);
            // The id is tried only when the localized name fails to match, so the score comes from
            // whichever attempt succeeded.
            if (FuzzyMatcher.TryMatch(displayName, Query, out var score) || FuzzyMatcher.TryMatch(command.Id, Query, out score))
                results.Add(new PaletteMatch(command, displayName, command.GestureText, score));
        }

        Matches.Clear();
        Matches.AddRange(results.OrderByDescending(m => m.Score).ThenBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase));
        // Falls back to an unavailable match, which leaves Accept disabled; null when nothing
        // matches.
        SelectedMatch = Matches.FirstOrDefault(m => m.Command.Available) ?? Matches.FirstOrDefault();
    }

    partial void OnQueryChanged(string value) => Rebuild();
    /// <summary>
    /// Accept's enabled state depends on the selection, so it must be re-queried here.
    /// </summary>
    partial void OnSelectedMatchChanged(PaletteMatch? value) => AcceptCommand.NotifyCanExecuteChanged();
}
