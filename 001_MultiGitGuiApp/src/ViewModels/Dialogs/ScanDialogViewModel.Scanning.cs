/*
 * Runs the repository scan dialog. It turns the editable options into ScanOptions, runs
 * IRepositoryScanner under Root, and fills Results and Warnings for the user to tick and import.
 * Scans start from the Scan command, after browsing for a folder, or when one of three option
 * toggles changes; a restart first cancels any running scan through the shared
 * CancellationTokenSource and awaits it. Counts and the Import command's availability are computed
 * properties, so each change to results or check marks goes through Raise to refresh them. Import
 * closes the dialog with the checked repositories and the chosen or new project.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class ScanDialogViewModel : DialogViewModelBase<ScanDialogResult>
{
    private readonly IRepositoryScanner _scanner;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Paths already known to the caller, normalized and compared with PathUtilities.PathComparer,
    /// handed to every scan.
    /// </summary>
    private readonly IReadOnlySet<string> _existingPaths;
    /// <summary>
    /// Source for the current scan; kept so Stop and restarts can cancel it, and disposed when the
    /// next scan replaces it.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Task of the latest scan, awaited by RestartScanAsync before it starts a new one.
    /// </summary>
    private Task? _activeScan;

    [ObservableProperty] private ScanProjectOption _selectedProject;
    [ObservableProperty] private string _newProjectName;

    public RangeObservableCollection<ScanResultViewModel> Results { get; } = [];
    public RangeObservableCollection<string> Warnings { get; } = [];

    [ObservableProperty] private string _root;
    [ObservableProperty] private int _maxDepth;
    [ObservableProperty] private int _maxVisited;
    [ObservableProperty] private string _ignoredNames;
    [ObservableProperty] private bool _includeBare;
    [ObservableProperty] private bool _descendIntoRepositories;
    [ObservableProperty] private bool _followSymbolicLinks;
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private int _visitedCount;
    [ObservableProperty] private string? _notice;

    public ScanDialogViewModel(
        IRepositoryScanner scanner,
        IDialogService dialogs,
        ScanOptions defaults,
        IEnumerable<string> existingPaths,
        string? initialRoot,
        IEnumerable<Project> projects,
        string? preferredProjectId,
        ILocalizationService localization)
    {
        _scanner = scanner;
        _dialogs = dialogs;
        _existingPaths = new HashSet<string>(existingPaths.Select(PathUtilities.Normalize), PathUtilities.PathComparer);
        Localization = localization;

        // The first option always stands for creating a new project; its label is the localized
        // name followed by an ellipsis.
        List<ScanProjectOption> options = [new() { Name = localization.Get("SidebarNewProject") + "..." }];
        options.AddRange(projects.Select(project => new ScanProjectOption { ProjectId = project.Id, Name = project.Name }));
        ProjectOptions = new ObservableCollection<ScanProjectOption>(options);
        // Falls back to the new-project option when no project has the preferred id.
        _selectedProject = options.FirstOrDefault(option => option.ProjectId == preferredProjectId) ?? options[0];
        _newProjectName = localization.Get("NewProjectDefaultName");

        _root = initialRoot ?? string.Empty;
        _maxDepth = defaults.MaxDepth;
        _maxVisited = defaults.MaxVisitedDirectories;
        // Shown as comma-separated text; RunScanAsync splits it back into a list.
        _ignoredNames = string.Join(", ", defaults.IgnoredDirectoryNames);
        _includeBare = defaults.IncludeBareRepositories;
        _descendIntoRepositories = defaults.DescendIntoRepositories;
        _followSymbolicLinks = defaults.FollowSymbolicLinks;
    }

    public ILocalizationService Localization { get; }
    public ObservableCollection<ScanProjectOption> ProjectOptions { get; }

    public bool IsNewProjectSelected => SelectedProject?.IsNewProject == true;

    public int FoundCount => Results.Count;
    public int SelectedCount => Results.Count(r => r.IsChecked);
    public bool CanImport => SelectedCount > 0 && !IsScanning;
    public string ScanButtonLabel => IsScanning ? Localization.Get("ScanStop") : Localization.Get("ScanStart");

    [RelayCommand]
    private async Task BrowseAsync()
    {
        // A null or empty result means the picker was dismissed, so Root is left unchanged.
        string? folder = await _dialogs.PickFolderAsync(Localization.Get("ScanRoot"), Root);
        if (!string.IsNullOrEmpty(folder))
        {
            Root = folder;
            await RestartScanAsync();
        }
    }

    /// <summary>
    /// Concurrent executions stay enabled so the command can still run as Stop while a scan is in
    /// progress.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ScanAsync()
    {
        // The same command is Start or Stop depending on IsScanning, matching ScanButtonLabel.
        if (IsScanning)
        {
            _scanCancellation?.Cancel();
        }
        else
        {
            _activeScan = RunScanAsync();
            await _activeScan;
        }
    }

    private async Task RestartScanAsync()
    {
        // Loops because another restart may have started a fresh scan while this one waited; each
        // pass cancels and awaits whatever is still running.
        while (_activeScan is { IsCompleted: false } running)
        {
            _scanCancellation?.Cancel();
            await running;
        }

        _activeScan = RunScanAsync();
        await _activeScan;
    }

    private async Task RunScanAsync()
    {
        // Root is read once, so edits during the scan do not affect this run.
        string path = Root;
        // A missing folder only sets a notice; earlier results, warnings and IsScanning are left
        // as they were.
        if (!Directory.Exists(path))
        {
            Notice = Localization.Format("ErrorPathNotRepository", path);
            return;
        }

        _scanCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _scanCancellation = cancellation;
        // Results are cleared before scanning and added only after the scanner returns, so a
        // cancelled scan leaves the list empty.
        Results.Clear();
        Warnings.Clear();
        Notice = null;
        VisitedCount = 0;
        IsScanning = true;
        Raise();

        var options = new ScanOptions
        {
            MaxDepth = MaxDepth,
            MaxVisitedDirectories = MaxVisited,
            IgnoredDirectoryNames = IgnoredNames.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            IncludeBareRepositories = IncludeBare,
            DescendIntoRepositories = DescendIntoRepositories,
            FollowSymbolicLinks = FollowSymbolicLinks
        };

        try
        {
            // Progress<T> posts reports to the synchronization context captured here, so
            // VisitedCount is set on that context.
            var progress = new Progress<ScanProgress>(update => VisitedCount = update.DirectoriesVisited);
            ScanOutcome outcome = await _scanner.ScanAsync(path, options, _existingPaths, progress, cancellation.Token);
            List<DiscoveredRepository> repositories = outcome.Repositories.ToList();

            var viewModels = new List<ScanResultViewModel>(repositories.Count);
            foreach (DiscoveredRepository discovered in repositories)
            {
                // Repositories already tracked start unchecked; the rest start checked.
                var item = new ScanResultViewModel { Discovered = discovered, IsChecked = !discovered.AlreadyTracked };
                // Toggling a check mark must refresh the counts and Import availability.
                item.PropertyChanged += (_, _) => Raise();
                viewModels.Add(item);
            }

            var newWarnings = outcome.Warnings.ToList();
            Results.AddRange(viewModels);
            VisitedCount = outcome.DirectoriesVisited;
            if (outcome.HitDepthLimit)
            {
                newWarnings.Add(Localization.Format("ScanDepthWarning", MaxDepth));
            }

            if (outcome.HitVisitLimit)
            {
                newWarnings.Add(Localization.Format("ScanMaxVisitedWarning", MaxVisited));
            }

            if (DescendIntoRepositories && options.IgnoredDirectoryNames.Count > 0)
            {
                // Names at most five of the ignored names in the warning.
                newWarnings.Add(Localization.Format("ScanIgnoredMayHideNested", string.Join(", ", options.IgnoredDirectoryNames.Take(5))));
            }

            Warnings.AddRange(newWarnings);

            if (Results.Count == 0)
            {
                Notice = Localization.Get("ScanNoResults");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Notice = exception.Message;
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the button returns to Start.
            IsScanning = false;
            Raise();
        }
    }

    [RelayCommand]
    private void SelectAll()
    {
        // Already tracked results are skipped, so Select All never checks them.
        foreach (ScanResultViewModel result in Results.Where(r => !r.AlreadyTracked))
        {
            result.IsChecked = true;
        }

        Raise();
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (ScanResultViewModel result in Results)
        {
            result.IsChecked = false;
        }

        Raise();
    }

    partial void OnSelectedProjectChanged(ScanProjectOption value)
    {
        OnPropertyChanged(nameof(IsNewProjectSelected));
    }

    /// <summary>
    /// These three toggles rescan at once; RequestScanRestart skips the rescan when Root is not an
    /// existing folder.
    /// </summary>
    partial void OnIncludeBareChanged(bool value) => RequestScanRestart();

    partial void OnDescendIntoRepositoriesChanged(bool value) => RequestScanRestart();

    partial void OnFollowSymbolicLinksChanged(bool value) => RequestScanRestart();

    partial void OnIsScanningChanged(bool value)
    {
        OnPropertyChanged(nameof(ScanButtonLabel));
    }

    private void RequestScanRestart()
    {
        if (!Directory.Exists(Root))
        {
            return;
        }

        // Not awaited; RunScanAsync catches the scanner's exceptions itself and reports them
        // through Notice.
        _ = RestartScanAsync();
    }

    /// <summary>
    /// FoundCount, SelectedCount and CanImport are computed without notifications of their own, so
    /// callers change results or checks and then call this.
    /// </summary>
    public void Raise()
    {
        OnPropertyChanged(nameof(FoundCount));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(CanImport));
        ImportCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private void Import()
    {
        List<DiscoveredRepository> selected = Results.Where(r => r.IsChecked).Select(r => r.Discovered).ToList();
        // Closes only when at least one result is checked.
        if (selected.Count > 0)
        {
            string? projectName = NewProjectName.Trim();
            // A new project name is passed only when the new-project option is selected and the
            // trimmed text is neither empty nor the default name, e.g. "  Work " gives "Work"
            // while the untouched default gives null.
            Close(new ScanDialogResult(
                selected,
                SelectedProject?.ProjectId,
                IsNewProjectSelected && projectName.Length > 0 && projectName != Localization.Get("NewProjectDefaultName")
                    ? projectName
                    : null));
        }
    }
}
