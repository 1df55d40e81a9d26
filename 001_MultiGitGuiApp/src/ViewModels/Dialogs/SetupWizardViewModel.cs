/*
 * Drives a four-step first-run dialog (Welcome, Data, Git, Done) that collects a data folder,
 * optional Git paths and visual preferences, and stores them only when the user finishes or skips.
 * Changing Step raises the computed step flags and labels and refreshes the commands' enabled
 * state. Changing UseDefault or CustomPath re-runs ValidateData, which probes the effective folder
 * for writability and gates Next on the Data step. Finish first relocates storage or persists the
 * pointer, then writes settings, then refreshes the Git environment. Skip stores only the
 * completion flag and visual preferences, and Cancel closes with a null result after confirmation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>First-time setup: where data lives (pointer + config), then optional Git-for-Windows paths.</summary>
public sealed partial class SetupWizardViewModel : DialogViewModelBase<object>
{
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Optional; when null, ValidateGitAsync does nothing and ApplyFullAsync skips the final Git
    /// refresh.
    /// </summary>
    private readonly IGitEnvironment? _git;
    /// <summary>
    /// Optional; when null, Skip stores nothing but still closes, and ApplyFullAsync returns false,
    /// so Finish never closes the dialog.
    /// </summary>
    private readonly ISettingsStore? _settings;
    /// <summary>
    /// Optional; when null, ApplyFullAsync skips relocation entirely and only writes settings.
    /// </summary>
    private readonly StorageLocationService? _storage;

    /// <summary>
    /// Assigns backing fields directly rather than the generated properties, so no change hooks
    /// fire until construction is complete.
    /// </summary>
    public SetupWizardViewModel(
        IDialogService dialogs,
        ILocalizationService localization,
        string defaultRoot,
        StorageLayout currentLayout,
        IGitEnvironment? git = null,
        ISettingsStore? settings = null,
        StorageLocationService? storage = null,
        SetupWizardStep initialStep = SetupWizardStep.Welcome)
    {
        _dialogs = dialogs;
        _git = git;
        _settings = settings;
        _storage = storage;
        Localization = localization;
        DefaultRoot = defaultRoot;
        IsPinned = currentLayout.IsRootPinnedExternally;
        _customPath = currentLayout.DataRoot;
        // UseDefault starts true only when the current data root matches the default root;
        // otherwise the current root shows as the custom path.
        _useDefault = PathUtilities.AreSame(currentLayout.DataRoot, defaultRoot);
        _step = initialStep;
        if (settings is not null)
        {
            GitEnvironmentOptions g = settings.Current.Git;
            _executablePath = g.ExecutablePath ?? string.Empty;
            _homeDirectory = g.HomeDirectory ?? string.Empty;
            _globalConfigPath = g.GlobalConfigPath ?? string.Empty;
            _enableVisualEffects = settings.Current.Ui.EnableVisualEffects;
            // The checkbox is phrased positively, so the stored ReduceMotion flag is inverted here
            // and inverted back when saving.
            _animationsEnabled = !settings.Current.Ui.ReduceMotion;
        }

        // Needed because the direct field assignments above bypass OnUseDefaultChanged and
        // OnCustomPathChanged, which would otherwise set DataError.
        ValidateData();
        RefreshCommands();
    }

    public ILocalizationService Localization { get; }
    public string DefaultRoot { get; }
    public bool IsPinned { get; }
    /// <summary>
    /// A custom path with surrounding spaces is trimmed, so a whitespace-only entry yields an empty
    /// path that ValidateData rejects.
    /// </summary>
    public string EffectiveDataPath => UseDefault ? DefaultRoot : CustomPath.Trim();

    public bool IsWelcomeStep => Step == SetupWizardStep.Welcome;
    public bool IsDataStep => Step == SetupWizardStep.Data;
    public bool IsGitStep => Step == SetupWizardStep.Git;
    public bool IsDoneStep => Step == SetupWizardStep.Done;

    public string StepLabel => Step switch
    {
        SetupWizardStep.Welcome => Localization.Get("WizardStepWelcome"),
        SetupWizardStep.Data => Localization.Get("WizardStepData"),
        SetupWizardStep.Git => Localization.Get("WizardStepGit"),
        _ => Localization.Get("WizardStepDone")
    };

    public string ProgressLabel
    {
        get
        {
            int number = Step switch
            {
                SetupWizardStep.Welcome => 1,
                SetupWizardStep.Data => 2,
                SetupWizardStep.Git => 3,
                _ => 4
            };
            // For example, the Git step formats the "WizardProgress" text with 3 and 4.
            return Localization.Format("WizardProgress", number, 4);
        }
    }

    /// <summary>
    /// Only the Welcome step disables Back.
    /// </summary>
    public bool CanGoBack => Step is SetupWizardStep.Data or SetupWizardStep.Git or SetupWizardStep.Done;

    /// <summary>
    /// Next is blocked on the Data step until the path is non-empty and writable, and is always
    /// disabled on Done, where only Finish applies.
    /// </summary>
    public bool CanGoNext => Step switch
    {
        SetupWizardStep.Welcome => true,
        SetupWizardStep.Data => DataError is null && EffectiveDataPath.Length > 0,
        SetupWizardStep.Git => true,
        _ => false
    };

    public bool CanFinish => Step == SetupWizardStep.Done;

    /// <summary>
    /// Sets DataError to null when the effective folder is writable, otherwise to a localized
    /// message, then raises the computed properties that depend on it, since they have no generated
    /// notifications.
    /// </summary>
    private void ValidateData()
    {
        string path = EffectiveDataPath;
        if (path.Length == 0)
        {
            DataError = Localization.Get("StorageSetupPath");
        }
        else
        {
            // Runs on every change of CustomPath or UseDefault, so each edit touches the file
            // system.
            StorageProbeResult probe = AtomicFileStore.ProbeWritable(path);
            DataError = probe.IsWritable ? null : Localization.Format("StorageSetupNotWritable",
                probe.Error ?? path);
        }

        OnPropertyChanged(nameof(EffectiveDataPath));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanFinish));
        RefreshCommands();
    }

    /// <summary>
    /// The generated commands cache their CanExecute result; without these notifications Back, Next
    /// and Finish would keep a stale enabled state.
    /// </summary>
    private void RefreshCommands()
    {
        BackCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
        FinishCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task BrowseDataAsync()
    {
        string? picked = await _dialogs.PickFolderAsync(title: Localization.Get("StorageSetupPath"), startPath: CustomPath);
        if (!string.IsNullOrEmpty(picked))
        {
            // A cancelled or empty pick changes nothing; otherwise UseDefault is cleared first so
            // the picked folder becomes the effective path, and each assignment re-validates.
            UseDefault = false;
            CustomPath = picked;
        }
    }

    [RelayCommand] private async Task BrowseExecutableAsync()
    {
        string? picked = await _dialogs.PickFileAsync(title: Localization.Get("GitExecutable"), startPath: ExecutablePath);
        if (!string.IsNullOrEmpty(picked)) ExecutablePath = picked;
    }

    [RelayCommand] private async Task BrowseHomeAsync()
    {
        string? picked = await _dialogs.PickFolderAsync(title: Localization.Get("GitHome"), startPath: HomeDirectory);
        if (!string.IsNullOrEmpty(picked)) HomeDirectory = picked;
    }

    [RelayCommand] private async Task BrowseGlobalConfigAsync()
    {
        string? picked = await _dialogs.PickFileAsync(title: Localization.Get("GitGlobalConfig"), startPath: GlobalConfigPath);
        if (!string.IsNullOrEmpty(picked)) GlobalConfigPath = picked;
    }

    [RelayCommand] private async Task ValidateGitAsync()
    {
        // Without a Git service, validation is a silent no-op.
        if (_git is null) return;
        // The finally block resets this flag even if validation throws.
        IsValidatingGit = true;
        try
        {
            GitValidationMessage = Localization.Get("GitValidating");
            GitValidationFailed = false;
            // Validates the unsaved field values, not the stored settings; on success the message
            // lists only the non-blank version, path and exec path lines.
            GitExecutableInfo info = await _git.ValidateAsync(BuildGitOptions(), CancellationToken.None);
            GitValidationFailed = !info.IsUsable;
            GitValidationMessage = info.IsUsable
                ? string.Join(Environment.NewLine, new[] { info.VersionText, info.Path, info.ExecPath }.Where(v => !string.IsNullOrWhiteSpace(v)))
                : info.Error;
        }
        finally { IsValidatingGit = false; }
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        // The fallback sends any other step, including Welcome, to Welcome.
        Step = Step switch
        {
            SetupWizardStep.Data => SetupWizardStep.Welcome,
            SetupWizardStep.Git => SetupWizardStep.Data,
            SetupWizardStep.Done => SetupWizardStep.Git,
            _ => SetupWizardStep.Welcome
        };
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next()
    {
        // From Done, Next changes nothing.
        if (Step == SetupWizardStep.Welcome) Step = SetupWizardStep.Data;
        else if (Step == SetupWizardStep.Data) Step = SetupWizardStep.Git;
        else if (Step == SetupWizardStep.Git) Step = SetupWizardStep.Done;
    }

    [RelayCommand]
    private void Skip()
    {
        // Quick setup: apply visual prefs and mark setup done.
        _settings?.Update(settings =>
        {
            // Git paths and the data location are left as they are; only the completion flag and
            // visual preferences are stored.
            settings.Ui.SetupWizardCompleted = true;
            settings.Ui.EnableVisualEffects = EnableVisualEffects;
            settings.Ui.ReduceMotion = !AnimationsEnabled;
        });
        // Closes with true even when there is no settings store and nothing was saved.
        Close(true);
    }

    protected override async void Cancel()
    {
        // Warn before dismissing: nothing has been saved yet, so closing would silently skip setup.
        try
        {
            bool exit = await _dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = Localization.Get("WizardTitle"),
                Message = Localization.Get("WizardExitConfirm"),
                ConfirmLabel = Localization.Get("WizardExit")
            });
            // Declining leaves the wizard open on its current step.
            if (exit) Close(null);
        }
        catch (System.Exception)
        {
            // Fire-and-forget on the UI thread: never let a dialog fault escape unobserved.
            Close(null);
        }
    }

    [RelayCommand(CanExecute = nameof(CanFinish))]
    private async Task FinishAsync()
    {
        // On a false result the wizard stays on Done, so the user can go back and change the data
        // folder.
        bool done = await ApplyFullAsync();
        if (done) Close(true);
    }

    private async Task<bool> ApplyFullAsync()
    {
        if (_settings is null) return false;

        // Relocation runs only when a storage service exists, the root is not pinned externally,
        // and the chosen path differs from the current root.
        if (_storage is not null && !IsPinned && !PathUtilities.AreSame(EffectiveDataPath, _storage.Layout.DataRoot))
        {
            string target = EffectiveDataPath;
            StorageRelocationPlan plan = _storage.PlanRelocation(target, _storage.CurrentOverrides);
            // An invalid plan shows its problems and returns before any settings are written.
            if (!plan.IsValid)
            {
                await _dialogs.ShowMessageAsync(Localization.Get("WizardTitle"),
                    string.Join(Environment.NewLine, plan.Problems), true);
                return false;
            }

            if (plan.HasChanges)
            {
                // Declining the relocation prompt returns false before settings are touched.
                if (!await _dialogs.ConfirmAsync(new ConfirmRequest
                    {
                        Title = Localization.Get("WizardTitle"),
                        Message = Localization.Format("WizardRelocateConfirm", target),
                        ConfirmLabel = Localization.Get("Apply")
                    }))
                    return false;

                StorageRelocationResult result = await _storage.ApplyRelocationAsync(plan, false, null, CancellationToken.None);
                // A failed relocation reports its messages and leaves settings unchanged.
                if (!result.Succeeded)
                {
                    await _dialogs.ShowMessageAsync(Localization.Get("WizardTitle"),
                        string.Join(Environment.NewLine, result.Messages), true);
                    return false;
                }
            }
            else
            {
                // When the plan needs no data moved, only the pointer to the new root is written.
                _storage.PersistPointer(target);
            }

            if (WritePortableMarker)
            {
                // Only reached in the relocation branch; the result of writing the marker is
                // ignored.
                StorageLocationService.TryWritePortableMarker(target, out _);
            }
        }

        // Runs only after the storage step succeeded or was not needed, so settings never record a
        // half-applied setup.
        _settings.Update(settings =>
        {
            settings.Git.ExecutablePath = Nullify(ExecutablePath);
            settings.Git.HomeDirectory = Nullify(HomeDirectory);
            settings.Git.GlobalConfigPath = Nullify(GlobalConfigPath);
            settings.Ui.SetupWizardCompleted = true;
            settings.Ui.EnableVisualEffects = EnableVisualEffects;
            settings.Ui.ReduceMotion = !AnimationsEnabled;
        });

        if (_git is not null)
        {
            // Runs after the settings update, so it follows the newly stored Git paths.
            await _git.RefreshAsync(CancellationToken.None);
        }

        return true;
    }

    private GitEnvironmentOptions BuildGitOptions()
    {
        // Starts from a clone of the stored options, or defaults when there is no store, so option
        // fields the wizard does not edit carry over into validation.
        GitEnvironmentOptions options = _settings?.Current.Git.Clone() ?? new GitEnvironmentOptions();
        options.ExecutablePath = Nullify(ExecutablePath);
        options.HomeDirectory = Nullify(HomeDirectory);
        options.GlobalConfigPath = Nullify(GlobalConfigPath);
        return options;
    }

    /// <summary>
    /// Blank input becomes null, meaning unset; " a " becomes "a".
    /// </summary>
    private static string? Nullify(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Each field generates a public property and an On…Changed hook; the hooks below keep the
    /// computed properties and commands in sync.
    /// </summary>
    [ObservableProperty] private SetupWizardStep _step;
    [ObservableProperty] private bool _animationsEnabled;
    [ObservableProperty] private bool _enableVisualEffects = true;

    [ObservableProperty] private bool _useDefault;
    [ObservableProperty] private string _customPath = string.Empty;
    [ObservableProperty] private bool _writePortableMarker;
    /// <summary>
    /// Null means the effective data path passed validation.
    /// </summary>
    [ObservableProperty] private string? _dataError;

    [ObservableProperty] private string _executablePath = string.Empty;
    [ObservableProperty] private string _homeDirectory = string.Empty;
    [ObservableProperty] private string _globalConfigPath = string.Empty;
    [ObservableProperty] private string? _gitValidationMessage;
    [ObservableProperty] private bool _gitValidationFailed;
    [ObservableProperty] private bool _isValidatingGit;

    /// <summary>
    /// Every computed property derived from Step needs its own notification here, because the
    /// generator only raises Step itself.
    /// </summary>
    partial void OnStepChanged(SetupWizardStep value)
    {
        OnPropertyChanged(nameof(IsWelcomeStep));
        OnPropertyChanged(nameof(IsDataStep));
        OnPropertyChanged(nameof(IsGitStep));
        OnPropertyChanged(nameof(IsDoneStep));
        OnPropertyChanged(nameof(StepLabel));
        OnPropertyChanged(nameof(ProgressLabel));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanFinish));
        RefreshCommands();
    }

    partial void OnUseDefaultChanged(bool value) => ValidateData();

    partial void OnCustomPathChanged(string value) => ValidateData();
}
