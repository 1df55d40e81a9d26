/*
 * Shows the per-change results of a Gerrit batch run in a dialog, lets the user narrow them by
 * outcome kind, and opens a chosen change in the browser. SetFilterCommand writes Filter, and each
 * change raises a notification for FilteredOutcomes, which is recomputed from Summary.Outcomes on
 * every read. OpenChangeCommand joins the configured Gerrit base URL with the outcome's number and
 * passes the result to the shell service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Batch;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

public sealed partial class GerritBatchSummaryViewModel : DialogViewModelBase<object?>
{
    private readonly IShellService _shell;
    private readonly ISettingsStore _settings;

    public GerritBatchSummaryViewModel(
        GerritBatchSummary summary,
        IShellService shell,
        ISettingsStore settings)
    {
        Summary = summary;
        _shell = shell;
        _settings = settings;
        // "All" matches no named kind, so it falls to the default arm and shows every outcome.
        Filter = "All";
    }

    public GerritBatchSummary Summary { get; }

    [ObservableProperty]
    private string _filter;

    /// <summary>
    /// FilteredOutcomes has no backing field, so without this notification bound lists would keep
    /// showing the old filter.
    /// </summary>
    partial void OnFilterChanged(string value) => OnPropertyChanged(nameof(FilteredOutcomes));

    public IEnumerable<GerritChangeOutcome> FilteredOutcomes => Filter switch
    {
        "Succeeded" => Summary.Outcomes.Where(o => o.Kind == GerritChangeOutcomeKind.Succeeded),
        "Skipped" => Summary.Outcomes.Where(o => o.Kind == GerritChangeOutcomeKind.Skipped),
        "Failed" => Summary.Outcomes.Where(o => o.Kind == GerritChangeOutcomeKind.Failed),
        "Canceled" => Summary.Outcomes.Where(o => o.Kind == GerritChangeOutcomeKind.Canceled),
        "Uncertain" => Summary.Outcomes.Where(o => o.Kind == GerritChangeOutcomeKind.Uncertain),
        _ => Summary.Outcomes,
    };

    [ObservableProperty]
    private GerritChangeOutcome? _selectedOutcome;

    [RelayCommand]
    private void SetFilter(string? value)
    {
        // A null or empty parameter leaves the current filter as it is.
        if (!string.IsNullOrEmpty(value))
            Filter = value;
    }

    [RelayCommand]
    private void CloseDialog()
    {
        // The dialog returns no value, so it closes with null.
        Close(null);
    }

    [RelayCommand]
    private void OpenChange(GerritChangeOutcome? outcome)
    {
        if (outcome is null)
            return;

        // Trailing slashes are removed before the base URL is passed to the builder.
        var baseUrl = _settings.Current.Gerrit.BaseUrl?.TrimEnd('/');
        // With no base URL configured no link can be built, so nothing opens.
        if (string.IsNullOrEmpty(baseUrl))
            return;

        var url = GerritUriBuilder.BuildChangeWebUrl(baseUrl, outcome.Number);
        _shell.OpenUrl(url);
    }
}
