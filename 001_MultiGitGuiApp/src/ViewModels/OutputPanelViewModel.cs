/*
 * Mirrors the operation log into a bounded list of rows for the output panel and keeps a filtered
 * copy of that list in VisibleEntries. The constructor replays the entries already in the log and
 * then subscribes, so later additions and clears are posted through UiThread.Post. An appended row
 * is added to VisibleEntries, and raises RowAppended, only when it passes the current filter.
 * Changing OnlyProblems or FilterText rebuilds the visible list from all rows. Commands clear the
 * log, copy text through the shell service or reveal the log folder, and Dispose detaches from the
 * log.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

public sealed partial class OutputPanelViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// This caps the rows kept: when the 2001st row arrives, the oldest row is dropped.
    /// </summary>
    private const int MaxRows = 2000;

    private readonly IOperationLog _log;
    private readonly IShellService _shell;
    private readonly IStoragePathProvider _paths;

    public OutputPanelViewModel(
        IOperationLog log,
        IShellService shell,
        IStoragePathProvider paths,
        ILocalizationService localization)
    {
        _log = log;
        _shell = shell;
        _paths = paths;
        Localization = localization;

        // Existing history is replayed before the event subscriptions, so the panel opens with the
        // rows the log already holds.
        foreach (var entry in log.Entries)
        {
            Append(entry);
        }

        log.EntryAdded += OnEntryAdded;
        log.Cleared += OnCleared;
    }

    public ILocalizationService Localization { get; }

    public ObservableCollection<OutputEntryViewModel> Entries { get; } = [];

    /// <summary>The entries that pass the current filter.</summary>
    public RangeObservableCollection<OutputEntryViewModel> VisibleEntries { get; } = [];

    [ObservableProperty]
    private bool _autoScroll = true;

    [ObservableProperty]
    private bool _onlyProblems;

    [ObservableProperty]
    private string _filterText = string.Empty;

    [ObservableProperty]
    private OutputEntryViewModel? _selectedEntry;

    /// <summary>
    /// Raised for each appended row that passes the current filter.
    /// </summary>
    public event EventHandler<OutputEntryViewModel>? RowAppended;

    /// <summary>
    /// Either filter change rebuilds VisibleEntries from scratch, and rows shown again this way do
    /// not raise RowAppended.
    /// </summary>
    partial void OnOnlyProblemsChanged(bool value) => RebuildVisible();

    partial void OnFilterTextChanged(string value) => RebuildVisible();

    [RelayCommand]
    private void Clear()
    {
        // This only clears the log; the panel's own lists are emptied by OnCleared when the log
        // raises Cleared.
        _log.Clear();
    }

    [RelayCommand]
    private async Task CopyAsync()
    {
        // A selected row is copied alone; otherwise all visible rows are joined with newlines, so
        // filtered-out rows are never copied.
        var text = SelectedEntry is not null
            ? Compose(SelectedEntry)
            : string.Join(Environment.NewLine, VisibleEntries.Select(Compose));

        // Nothing is copied when the text is empty, for example with no selection and no visible
        // rows.
        if (text.Length > 0)
        {
            await _shell.CopyTextAsync(text);
        }
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        _shell.RevealInFileManager(_paths.EnsureDirectory(StorageCategory.Logs));
    }

    /// <summary>
    /// The header appears alone when the output is blank; otherwise the header and the output go on
    /// separate lines.
    /// </summary>
    private static string Compose(OutputEntryViewModel row)
        => row.HasOutput ? row.Header + Environment.NewLine + row.Output : row.Header;

    private void OnEntryAdded(object? sender, OperationLogEntry entry)
    {
        // The append is deferred through UiThread.Post rather than changing the collections inside
        // the event handler.
        UiThread.Post(() => Append(entry));
    }

    private void OnCleared(object? sender, EventArgs e)
    {
        UiThread.Post(() =>
        {
            Entries.Clear();
            VisibleEntries.Clear();
        });
    }

    private void Append(OperationLogEntry entry)
    {
        // The warning flag comes from the log level, and rows built from the log are never marked
        // as background reads.
        var row = new OutputEntryViewModel(
            entry.Header,
            entry.Output,
            entry.IsFailure,
            entry.Level == OperationLogLevel.Warning,
            entry.RepositoryName,
            false);

        Entries.Add(row);

        // The oldest rows go first, and each one is also removed from VisibleEntries, so the
        // filtered view never keeps a row that Entries has dropped.
        while (Entries.Count > MaxRows)
        {
            var removed = Entries[0];
            Entries.RemoveAt(0);
            VisibleEntries.Remove(removed);
        }

        if (Matches(row))
        {
            VisibleEntries.Add(row);
            RowAppended?.Invoke(this, row);
        }
    }

    private bool Matches(OutputEntryViewModel row)
    {
        // With OnlyProblems on, a row must be a failure or a warning, and this check runs before
        // the text filter.
        if (OnlyProblems && !row.IsFailure && !row.IsWarning)
        {
            return false;
        }

        // Blank filter text lets every remaining row through; otherwise the header or the output
        // must contain the text, ignoring case under the current culture.
        if (string.IsNullOrWhiteSpace(FilterText))
        {
            return true;
        }

        return row.Header.Contains(FilterText, StringComparison.CurrentCultureIgnoreCase)
            || (row.Output?.Contains(FilterText, StringComparison.CurrentCultureIgnoreCase) ?? false);
    }

    private void RebuildVisible()
    {
        VisibleEntries.Clear();
        VisibleEntries.AddRange(Entries.Where(Matches));
    }

    public void Dispose()
    {
        // Unsubscribing keeps later log events from reaching this panel once it is disposed.
        _log.EntryAdded -= OnEntryAdded;
        _log.Cleared -= OnCleared;
    }
}
