/*
 * Copies the current settings and storage overrides into observable fields when constructed. The
 * user edits them, along with extra Git environment rows and per-category data directories, and
 * Save writes everything back in one settings update. Save runs in a fixed order: the Git
 * executable check, the relocation plan and its confirmation, the settings write, a Git refresh
 * when the Git options changed, and then the data copy with its restart offer. ApplyGit is shared
 * by the validation and the save, so a check sees the same trimmed and bounded values that would
 * be stored. Nullify turns every blank text into null before it is stored.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// The preferences sheet. Edits a copy of the settings and writes them through the settings store
/// on Save; moving data directories copies the data and offers a restart. Closes with true when
/// saved.
/// </summary>
public sealed partial class SettingsDialogViewModel : DialogViewModelBase<bool>
{
    private readonly ISettingsStore _settings;
    private readonly StorageLocationService _storage;
    private readonly IGitEnvironment _git;
    private readonly IShellService _shell;
    private readonly IDialogService _dialogs;
    private readonly IWorkspaceStore _workspace;
    /// <summary>
    /// Used only after a successful directory move, to offer a restart.
    /// </summary>
    private readonly IRestartService _restart;

    [ObservableProperty] private ThemePreference _theme;
    /// <summary>The language id; null follows the operating system.</summary>
    [ObservableProperty] private string? _language;
    [ObservableProperty] private CloseBehavior _closeBehavior;
    [ObservableProperty] private bool _confirmDestructiveOperations;

    [ObservableProperty] private bool _enableVisualEffects;
    [ObservableProperty] private bool _reduceMotion;
    [ObservableProperty] private double _uiFontSize;
    [ObservableProperty] private double _contentFontSize;
    [ObservableProperty] private double _monoFontSize;
    [ObservableProperty] private string _wallpaperPath;

    [ObservableProperty] private bool _autoRefreshEnabled;
    [ObservableProperty] private int _autoRefreshIntervalSeconds;
    [ObservableProperty] private int _autoFetchIntervalMinutes;
    /// <summary>How many Git commands run at once; 0 lets the scheduler choose.</summary>
    [ObservableProperty] private int _localParallelism;
    [ObservableProperty] private int _networkParallelism;

    [ObservableProperty] private string _executablePath;
    [ObservableProperty] private string _homeDirectory;
    [ObservableProperty] private string _globalConfigPath;
    [ObservableProperty] private string _sshCommand;
    [ObservableProperty] private int _localTimeoutSeconds;
    [ObservableProperty] private int _networkTimeoutSeconds;
    /// <summary>
    /// Shown next to the Git options. SaveAsync also reads GitValidationFailed and this message
    /// after running the check.
    /// </summary>
    [ObservableProperty] private string? _gitValidationMessage;
    [ObservableProperty] private bool _gitValidationFailed;
    [ObservableProperty] private bool _isValidatingGit;

    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Stays true while the whole save is awaited, including its confirmations and the data copy,
    /// so Save cannot start a second time.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isSaving;

    public SettingsDialogViewModel(
        ISettingsStore settings,
        StorageLocationService storage,
        IGitEnvironment git,
        IShellService shell,
        IDialogService dialogs,
        ILocalizationService localization,
        IWorkspaceStore workspace,
        IRestartService restart)
    {
        _settings = settings;
        _storage = storage;
        _git = git;
        _shell = shell;
        _dialogs = dialogs;
        _workspace = workspace;
        _restart = restart;
        Localization = localization;

        // Backing fields are set directly; nothing reacts to the starting values.
        var current = settings.Current;
        _theme = current.Ui.Theme;
        _language = current.Ui.Language;
        _closeBehavior = current.Ui.CloseBehavior;
        _confirmDestructiveOperations = current.Ui.ConfirmDestructiveOperations;
        _enableVisualEffects = current.Ui.EnableVisualEffects;
        _reduceMotion = current.Ui.ReduceMotion;
        _uiFontSize = current.Ui.UiFontSize;
        _contentFontSize = current.Ui.ContentFontSize;
        _monoFontSize = current.Ui.MonoFontSize;
        // Null paths show as empty text, and Nullify turns blank text back into null on save.
        _wallpaperPath = current.Ui.WallpaperPath ?? string.Empty;
        _autoRefreshEnabled = current.Concurrency.AutoRefreshEnabled;
        _autoRefreshIntervalSeconds = current.Concurrency.AutoRefreshIntervalSeconds;
        _autoFetchIntervalMinutes = current.Concurrency.AutoFetchIntervalMinutes;
        _localParallelism = current.Concurrency.LocalParallelism;
        _networkParallelism = current.Concurrency.NetworkParallelism;
        _executablePath = current.Git.ExecutablePath ?? string.Empty;
        _homeDirectory = current.Git.HomeDirectory ?? string.Empty;
        _globalConfigPath = current.Git.GlobalConfigPath ?? string.Empty;
        _sshCommand = current.Git.SshCommand ?? string.Empty;
        _localTimeoutSeconds = current.Git.LocalTimeoutSeconds;
        _networkTimeoutSeconds = current.Git.NetworkTimeoutSeconds;
        // Each saved variable becomes an editable row. ApplyGit rebuilds the dictionary from these
        // rows.
        EnvironmentVariables = new ObservableCollection<EnvironmentVariableViewModel>(
            current.Git.ExtraEnvironment.Select(kv => new EnvironmentVariableViewModel { Key = kv.Key, Value = kv.Value }));

        var overrides = storage.CurrentOverrides;
        // One row for each StorageCategory value, in enum order, showing the directory in use and
        // its override, or empty when there is none. The display name's localization key is
        // "StorageCategory" followed by the enum name.
        StorageCategories = new ObservableCollection<StorageCategoryViewModel>(
            Enum.GetValues<StorageCategory>().Select(category => new StorageCategoryViewModel
            {
                Category = category,
                DisplayName = localization.Get("StorageCategory" + category),
                EffectivePath = storage.Layout.Directory(category),
                OverridePath = overrides.Get(category) ?? string.Empty,
            }));
    }

    public ILocalizationService Localization { get; }

    public IReadOnlyList<ThemePreference> Themes { get; } = Enum.GetValues<ThemePreference>();

    public IReadOnlyList<CloseBehavior> CloseBehaviors { get; } = Enum.GetValues<CloseBehavior>();

    /// <summary>Extra variables for every Git process, one row each.</summary>
    public ObservableCollection<EnvironmentVariableViewModel> EnvironmentVariables { get; }

    public string DataRoot => _storage.Layout.DataRoot;

    /// <summary>
    /// False when the data root was given on the command line or in the environment; the
    /// directories then cannot be moved from here.
    /// </summary>
    public bool CanRelocate => !_storage.Layout.IsRootPinnedExternally;

    public ObservableCollection<StorageCategoryViewModel> StorageCategories { get; }

    public bool CanSave => !IsSaving;

    [RelayCommand]
    private void AddEnvironmentVariable() => EnvironmentVariables.Add(new EnvironmentVariableViewModel());

    /// <summary>
    /// A null row from the view is ignored.
    /// </summary>
    [RelayCommand]
    private void RemoveEnvironmentVariable(EnvironmentVariableViewModel? row)
    {
        if (row is not null)
        {
            EnvironmentVariables.Remove(row);
        }
    }

    [RelayCommand]
    private void OpenDataFolder() => _shell.RevealInFileManager(DataRoot);

    [RelayCommand]
    private async Task BrowseWallpaperAsync()
    {
        var picked = await _dialogs.PickFileAsync(Localization.Get("SettingsWallpaper"), WallpaperPath);
        // A cancelled picker gives null or empty text, which leaves the current value unchanged;
        // the other browse commands follow the same rule.
        if (!string.IsNullOrEmpty(picked)) WallpaperPath = picked;
    }

    [RelayCommand]
    private async Task BrowseExecutableAsync()
    {
        var picked = await _dialogs.PickFileAsync(Localization.Get("GitExecutable"), ExecutablePath);
        if (!string.IsNullOrEmpty(picked)) ExecutablePath = picked;
    }

    [RelayCommand]
    private async Task BrowseHomeAsync()
    {
        var picked = await _dialogs.PickFolderAsync(Localization.Get("GitHome"), HomeDirectory);
        if (!string.IsNullOrEmpty(picked)) HomeDirectory = picked;
    }

    [RelayCommand]
    private async Task BrowseGlobalConfigAsync()
    {
        var picked = await _dialogs.PickFileAsync(Localization.Get("GitGlobalConfig"), GlobalConfigPath);
        if (!string.IsNullOrEmpty(picked)) GlobalConfigPath = picked;
    }

    [RelayCommand]
    private async Task BrowseStorageCategoryAsync(StorageCategoryViewModel? row)
    {
        if (row is null) return;
        // The picker starts at the directory in use now, not at the override.
        var picked = await _dialogs.PickFolderAsync(row.DisplayName, row.EffectivePath);
        if (!string.IsNullOrEmpty(picked)) row.OverridePath = picked;
    }

    /// <summary>Tries the Git options as typed, without saving them.</summary>
    [RelayCommand]
    private async Task ValidateGitAsync()
    {
        IsValidatingGit = true;
        try
        {
            GitValidationMessage = Localization.Get("GitValidating");
            GitValidationFailed = false;
            // The typed Git values are applied to a clone of the saved options, and that clone is
            // what gets validated.
            var options = _settings.Current.Git.Clone();
            ApplyGit(options);
            var info = await _git.ValidateAsync(options, CancellationToken.None);
            GitValidationFailed = !info.IsUsable;
            // When Git is usable, the version text and the path are joined on separate lines,
            // leaving out blank ones. Otherwise the check's error text is shown.
            GitValidationMessage = info.IsUsable
                ? string.Join(Environment.NewLine, new[] { info.VersionText, info.Path }.Where(v => !string.IsNullOrWhiteSpace(v)))
                : info.Error;
        }
        finally
        {
            IsValidatingGit = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        ErrorMessage = null;
        IsSaving = true;
        try
        {
            // A Git executable that cannot be run is refused; the check's message says why.
            if (Nullify(ExecutablePath) is not null)
            {
                // A blank executable path skips this check.
                await ValidateGitAsync();
                if (GitValidationFailed)
                {
                    ErrorMessage = GitValidationMessage;
                    return;
                }
            }

            var relocation = PlanStorageChange();
            // A plan with problems stops the save before anything is written, with one problem per
            // line.
            if (relocation is { IsValid: false })
            {
                ErrorMessage = string.Join(Environment.NewLine, relocation.Problems);
                return;
            }

            // Declining the move cancels the whole save, so no setting is written.
            if (relocation is not null && !await _dialogs.ConfirmAsync(new ConfirmRequest
                {
                    Title = Localization.Get("SettingsTitle"),
                    Message = Localization.Get("SettingsRelocateConfirm"),
                    ConfirmLabel = Localization.Get("Apply"),
                }))
            {
                return;
            }

            // The Git options as they were before the write, compared afterwards to decide whether
            // Git must be refreshed.
            var gitBefore = _settings.Current.Git.Clone();
            _settings.Update(s =>
            {
                s.Ui.Theme = Theme;
                s.Ui.Language = Language;
                s.Ui.CloseBehavior = CloseBehavior;
                s.Ui.ConfirmDestructiveOperations = ConfirmDestructiveOperations;
                s.Ui.EnableVisualEffects = EnableVisualEffects;
                s.Ui.ReduceMotion = ReduceMotion;
                s.Ui.UiFontSize = UiFontSize;
                s.Ui.ContentFontSize = ContentFontSize;
                s.Ui.MonoFontSize = MonoFontSize;
                s.Ui.WallpaperPath = Nullify(WallpaperPath);
                s.Concurrency.AutoRefreshEnabled = AutoRefreshEnabled;
                // Negative numbers are stored as 0, for example -3 becomes 0. For the parallelism
                // values, 0 lets the scheduler choose.
                s.Concurrency.AutoRefreshIntervalSeconds = Math.Max(0, AutoRefreshIntervalSeconds);
                s.Concurrency.AutoFetchIntervalMinutes = Math.Max(0, AutoFetchIntervalMinutes);
                s.Concurrency.LocalParallelism = Math.Max(0, LocalParallelism);
                s.Concurrency.NetworkParallelism = Math.Max(0, NetworkParallelism);
                ApplyGit(s.Git);
            });

            if (!SameGitOptions(gitBefore, _settings.Current.Git))
            {
                // Git is located again with the new paths and environment.
                await _git.RefreshAsync(CancellationToken.None);
            }

            // Settings are already written at this point. If the data copy fails, its messages are
            // shown and the dialog stays open, with the new settings saved.
            if (relocation is not null && !await RelocateAsync(relocation))
            {
                return;
            }

            Close(true);
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>Null when no directory override changed.</summary>
    private StorageRelocationPlan? PlanStorageChange()
    {
        var current = _storage.CurrentOverrides;
        var edited = _storage.CurrentOverrides;
        foreach (var row in StorageCategories)
        {
            // Each row's override goes onto the edited set, with blank text as null.
            edited.Set(row.Category, Nullify(row.OverridePath));
        }

        // Each category is compared with ordinal string equality. A plan is requested only when
        // some value differs and the data root is not pinned from outside.
        var changed = StorageCategories.Any(row => !string.Equals(current.Get(row.Category), edited.Get(row.Category), StringComparison.Ordinal));
        return changed && CanRelocate ? _storage.PlanRelocation(null, edited) : null;
    }

    /// <summary>
    /// The workspace is written first so the copy carries its latest state. The running program
    /// still holds the old paths in places, so a restart is offered.
    /// </summary>
    private async Task<bool> RelocateAsync(StorageRelocationPlan plan)
    {
        _workspace.Save();
        var result = await _storage.ApplyRelocationAsync(plan, false, null, CancellationToken.None);
        // On failure each message goes on its own line, and returning false keeps the dialog open.
        if (!result.Succeeded)
        {
            ErrorMessage = string.Join(Environment.NewLine, result.Messages);
            return false;
        }

        // Declining the restart still returns true, so the dialog closes.
        if (await _dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("SettingsTitle"),
                Message = Localization.Get("SettingsRestartConfirm"),
                ConfirmLabel = Localization.Get("SettingsRestart"),
            }))
        {
            _restart.Restart();
        }

        return true;
    }

    /// <summary>
    /// Writes the typed Git fields onto the given options. Blank paths and SSH command become null,
    /// and timeouts below 1 become 1, so 0 is stored as 1.
    /// </summary>
    private void ApplyGit(GitEnvironmentOptions git)
    {
        git.ExecutablePath = Nullify(ExecutablePath);
        git.HomeDirectory = Nullify(HomeDirectory);
        git.GlobalConfigPath = Nullify(GlobalConfigPath);
        git.SshCommand = Nullify(SshCommand);
        git.LocalTimeoutSeconds = Math.Max(1, LocalTimeoutSeconds);
        git.NetworkTimeoutSeconds = Math.Max(1, NetworkTimeoutSeconds);
        // Rows without a name are dropped; a repeated name keeps its last value.
        git.ExtraEnvironment = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in EnvironmentVariables.Where(r => !string.IsNullOrWhiteSpace(r.Key)))
        {
            // The name is trimmed but the value is kept as typed, so rows named " A" and "A"
            // collapse into one entry.
            git.ExtraEnvironment[row.Key.Trim()] = row.Value;
        }
    }

    /// <summary>
    /// Compares the paths, the SSH command and the environment, by count and then by per-key value.
    /// Timeouts are not compared, so a change to timeouts alone does not refresh Git.
    /// </summary>
    private static bool SameGitOptions(GitEnvironmentOptions a, GitEnvironmentOptions b) =>
        a.ExecutablePath == b.ExecutablePath
        && a.HomeDirectory == b.HomeDirectory
        && a.GlobalConfigPath == b.GlobalConfigPath
        && a.SshCommand == b.SshCommand
        && a.ExtraEnvironment.Count == b.ExtraEnvironment.Count
        && a.ExtraEnvironment.All(kv => b.ExtraEnvironment.TryGetValue(kv.Key, out var value) && value == kv.Value);

    /// <summary>Blank means unset; other text is trimmed.</summary>
    private static string? Nullify(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
