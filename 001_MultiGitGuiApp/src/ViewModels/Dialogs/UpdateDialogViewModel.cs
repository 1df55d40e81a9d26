/*
 * Drives the update sheet through checking, up-to-date, available, downloading and failed states,
 * using the shared update coordinator for the check and the download and reflecting the
 * coordinator's property changes into the sheet. Each check or download gets its own cancellation
 * source through BeginOperation. Results are applied only while that source is still current, so a
 * replaced or closed operation ends quietly. The download itself belongs to the coordinator, so
 * closing the sheet mid-download only drops its result here instead of stopping it.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Markdown;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Update;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// VM for the update sheet driven by the shared <see cref="UpdateCoordinator"/>. The coordinator owns the check and
/// download lifecycle; this sheet starts a check, awaits the download and launches the installer. Its own
/// <see cref="_operationCancellation"/> is replaced by each new operation and cancelled on close and dispose.
/// </summary>
public sealed partial class UpdateDialogViewModel : DialogViewModelBase<bool>, IDisposable
{
    private readonly UpdateCoordinator _updates;
    private readonly IUpdateClient _client;
    private readonly ISettingsStore _settings;
    private readonly ILocalizationService _localization;
    private readonly IShellService _shell;
    private readonly IDialogService _dialogs;
    private readonly OperationCoordinator _operations;
    private readonly IUpdateInstallerLauncher _installer;
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Set by Cancel during a download: the coordinator's download is not given this sheet's token,
    /// so this flag makes the awaiting code skip the installer launch and error display once the
    /// download completes.
    /// </summary>
    private bool _abandonDownload;
    private bool _disposed;

    public UpdateDialogViewModel(
        UpdateCoordinator updates,
        IUpdateClient client,
        ISettingsStore settings,
        ILocalizationService localization,
        IShellService shell,
        IDialogService dialogs,
        OperationCoordinator operations,
        IUpdateInstallerLauncher installer)
    {
        _updates = updates;
        _client = client;
        _settings = settings;
        _localization = localization;
        _shell = shell;
        _dialogs = dialogs;
        _operations = operations;
        _installer = installer;
        // Seeded from saved settings; it is written back only by Postpone.
        _neverRemind = settings.Current.Update.NeverRemind;

        _updates.PropertyChanged += OnCoordinatorPropertyChanged;
        _localization.LanguageChanged += OnLanguageChanged;
        // Fire-and-forget: the constructor returns while the first check runs, and the discarded
        // task is not observed.
        _ = CheckAsync();
    }

    public ILocalizationService Localization => _localization;
    public string CurrentVersion => _updates.CurrentVersion;
    public UpdateManifest? LatestManifest => _updates.Latest;

    public string Title => _localization.Get("UpdateTitle");
    /// <summary>
    /// Shows the offered version when the manifest carries a non-empty one, otherwise falls back to
    /// the running version.
    /// </summary>
    public string VersionLabel =>
        LatestManifest?.Version is { Length: > 0 } version
            ? _localization.Format("UpdateVersionAvailable", version)
            : _localization.Format("UpdateCurrentVersion", CurrentVersion);
    /// <summary>
    /// A timestamp without an offset is read as UTC, then shown in local time with the UI culture's
    /// short "g" pattern; a missing or unparsable value yields an empty label.
    /// </summary>
    public string PublishedLabel =>
        DateTimeOffset.TryParse(LatestManifest?.PublishedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var published)
            ? _localization.Format("UpdatePublished", published.ToLocalTime().ToString("g", _localization.Culture))
            : string.Empty;
    public bool IsChecking => State == UpdateDialogState.Checking;
    public bool IsUpToDate => State == UpdateDialogState.UpToDate;
    public bool IsAvailable => State == UpdateDialogState.Available;
    public bool IsDownloading => State == UpdateDialogState.Downloading;
    public bool IsFailed => State == UpdateDialogState.Failed;

    public bool CanCheck => !IsChecking && !IsDownloading;
    /// <summary>
    /// CanDownload and ShowWebsiteAction split the available state on whether the launcher can
    /// install this manifest, so a manifest the launcher rejects routes the user to the website.
    /// </summary>
    public bool CanDownload => IsAvailable && LatestManifest?.Installer is not null && _installer.CanInstall(LatestManifest);
    public bool ShowWebsiteAction => IsAvailable && LatestManifest is { } manifest && !_installer.CanInstall(manifest);
    /// <summary>
    /// Unknown or zero total gives 0; otherwise the ratio is clamped, e.g. 50 of 200 bytes gives
    /// 0.25 and an overshoot of 250 of 200 gives 1.
    /// </summary>
    public double DownloadProgressFraction =>
        DownloadTotalBytes <= 0 ? 0 : Math.Clamp((double)DownloadedBytes / DownloadTotalBytes, 0, 1);
    public string DownloadProgressLabel =>
        _localization.Format("UpdateDownloadProgress", ByteSizeText.Format(DownloadedBytes), ByteSizeText.Format(DownloadTotalBytes), FormatBytesPerSecond(DownloadBytesPerSecond));
    public static string WebsiteUrl => UpdateInstallerLauncher.DownloadWebsiteUrl;

    /// <summary>
    /// Every derived flag and label reads State, so each change of it re-raises all of them for the
    /// bindings.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsChecking)), NotifyPropertyChangedFor(nameof(IsUpToDate)),
     NotifyPropertyChangedFor(nameof(IsAvailable)), NotifyPropertyChangedFor(nameof(IsDownloading)), NotifyPropertyChangedFor(nameof(IsFailed)),
     NotifyPropertyChangedFor(nameof(CanCheck)), NotifyPropertyChangedFor(nameof(CanDownload)), NotifyPropertyChangedFor(nameof(ShowWebsiteAction)),
     NotifyPropertyChangedFor(nameof(VersionLabel))]
    private UpdateDialogState _state;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck)), NotifyPropertyChangedFor(nameof(CanDownload)),
     NotifyPropertyChangedFor(nameof(DownloadProgressFraction)), NotifyPropertyChangedFor(nameof(DownloadProgressLabel))]
    private long _downloadedBytes;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DownloadProgressFraction)), NotifyPropertyChangedFor(nameof(DownloadProgressLabel))]
    private long _downloadTotalBytes;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DownloadProgressLabel))]
    private double _downloadBytesPerSecond;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck)), NotifyPropertyChangedFor(nameof(CanDownload))] private bool _neverRemind;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private IReadOnlyList<MarkdownBlock> _changelog = [];

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckForUpdatesAsync() => await CheckAsync();

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAndInstallAsync()
    {
        // The manifest is captured once so the launch uses the same one that was confirmed, even
        // if the coordinator publishes a newer one meanwhile.
        var manifest = LatestManifest;
        var installer = manifest?.Installer;
        if (manifest is null || installer is null)
        {
            return;
        }
        // Another operation in progress needs explicit confirmation; declining returns before any
        // state changes.
        if (_operations.IsRunning && !await _dialogs.ConfirmAsync(new ConfirmRequest
        {
            Title = _localization.Get("UpdateOperationRunningTitle"),
            Message = _localization.Format("UpdateOperationRunningMessage", _operations.CurrentOperation ?? _localization.Get("StatusRunningLabel")),
            ConfirmLabel = _localization.Get("UpdateContinue")
        }))
        {
            return;
        }

        // Starting a download cancels any check still in flight, whose own catch then ignores it
        // as no longer current.
        var operationCancellation = BeginOperation();
        State = UpdateDialogState.Downloading;
        // Commands are refreshed right away so check and download are disabled before the first
        // await.
        NotifyCommands();
        ErrorMessage = null;
        // Seeds the total from the coordinator so the label shows a known size before the first
        // progress event arrives.
        ResetDownloadProgress(_updates.DownloadTotalBytes);
        try
        {
            var downloaded = await _updates.EnsureDownloadedAsync();
            // Any of these means the result no longer belongs to a live, current sheet, so the
            // downloaded file is not launched.
            if (_disposed || _abandonDownload || !IsCurrentOperation(operationCancellation))
            {
                return;
            }
            if (!_installer.LaunchAndExit(downloaded, manifest))
            {
                State = UpdateDialogState.Failed;
                ErrorMessage = _localization.Get("UpdateLaunchFailed");
                return;
            }
            // Closing with true follows a successful launch; a false return from the launcher
            // leaves the sheet open in the failed state.
            Finish(true);
        }
        catch (OperationCanceledException) when (!_disposed && IsCurrentOperation(operationCancellation))
        {
            // Cancellation of the still-current operation returns to Available rather than Failed,
            // so the download can be retried.
            State = UpdateDialogState.Available;
            ErrorMessage = _localization.Get("UpdateDownloadCanceled");
        }
        catch (OperationCanceledException)
        {
            // Coordinator-owned cancellation or local dispose.
        }
        catch (Exception exception)
        {
            // Other failures surface only if this download is still the current operation and was
            // not abandoned by closing the sheet.
            if (IsCurrentOperation(operationCancellation) && !_abandonDownload)
            {
                State = UpdateDialogState.Failed;
                ErrorMessage = exception.Message;
            }
        }
        finally
        {
            // Runs on every path, so the cancellation source is always disposed and the commands
            // are always re-evaluated afterwards.
            EndOperation(operationCancellation);
            UiThread.Post(NotifyCommands);
        }
    }

    [RelayCommand]
    private void Postpone()
    {
        // The prompt choice is saved only when a version is known; both fields are written in one
        // settings update.
        if (LatestManifest?.Version is { Length: > 0 } version)
        {
            _settings.Update(settings =>
            {
                settings.Update.NeverRemind = NeverRemind;
                settings.Update.LastPromptedVersion = version;
            });
        }
        Finish(false);
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        _shell.OpenUrl(WebsiteUrl);
        Finish(false);
    }

    [RelayCommand]
    private void CloseDialog() => Finish(true);

    protected override void Cancel()
    {
        // A download is not cancelled here, only abandoned; a check is cancelled through its
        // token. Finish then closes the sheet with false.
        if (IsDownloading)
        {
            _abandonDownload = true;
        }
        else if (IsChecking)
        {
            _operationCancellation?.Cancel();
        }
        Finish(false);
    }

    private async Task CheckAsync()
    {
        // After disposal no new check starts, since its results could no longer be shown.
        if (_disposed)
        {
            return;
        }
        var operationCancellation = BeginOperation();
        State = UpdateDialogState.Checking;
        ErrorMessage = null;
        try
        {
            // A false result marks the sheet failed, preferring the coordinator's message and
            // otherwise a generic one; ??= keeps any message already present.
            if (!await _updates.CheckNowAsync(true, operationCancellation.Token))
            {
                State = UpdateDialogState.Failed;
                ErrorMessage ??= _updates.ErrorMessage ?? _localization.Get("UpdateCheckFailed");
                return;
            }
            // A missing manifest counts as up to date even if the coordinator reports an update.
            if (!_updates.HasUpdate || LatestManifest is null)
            {
                State = UpdateDialogState.UpToDate;
                return;
            }

            State = UpdateDialogState.Available;
            // These are raised explicitly because they read coordinator state that changed during
            // the await.
            OnPropertyChanged(nameof(VersionLabel));
            OnPropertyChanged(nameof(PublishedLabel));
            OnPropertyChanged(nameof(CanDownload));
            OnPropertyChanged(nameof(ShowWebsiteAction));
            // A changelog failure only sets the error text; the state stays Available so download
            // is still offered.
            if (LatestManifest.ChangelogUrl is { } changelogUrl && !string.IsNullOrWhiteSpace(changelogUrl))
            {
                try
                {
                    var changelog = await _client.GetChangelogAsync(changelogUrl, operationCancellation.Token);
                    Changelog = MiniMarkdown.Parse(changelog);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    if (IsCurrentOperation(operationCancellation))
                    {
                        ErrorMessage = _localization.Format("UpdateChangelogFailed", exception.Message);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (!_disposed && IsCurrentOperation(operationCancellation))
        {
            State = UpdateDialogState.Failed;
            ErrorMessage = _localization.Get("UpdateCheckCanceled");
        }
        catch (OperationCanceledException)
        {
            // Dialog close happened before the result was rendered.
        }
        finally
        {
            EndOperation(operationCancellation);
            UiThread.Post(NotifyCommands);
        }
    }

    private CancellationTokenSource BeginOperation()
    {
        var cancellation = new CancellationTokenSource();
        // The swap and the cancel of the previous source happen together, so at most one operation
        // is current at a time.
        Interlocked.Exchange(ref _operationCancellation, cancellation)?.Cancel();
        return cancellation;
    }

    private void EndOperation(CancellationTokenSource operationCancellation)
    {
        // Clears the field only if it still points to this operation, so a newer operation's
        // source is never removed; the given source is disposed either way.
        Interlocked.CompareExchange(ref _operationCancellation, null, operationCancellation);
        operationCancellation.Dispose();
    }

    private bool IsCurrentOperation(CancellationTokenSource operationCancellation) =>
        ReferenceEquals(Volatile.Read(ref _operationCancellation), operationCancellation);

    private void ResetDownloadProgress(long totalBytes)
    {
        DownloadedBytes = 0;
        DownloadTotalBytes = totalBytes;
        DownloadBytesPerSecond = 0;
    }

    private void Finish(bool result)
    {
        // Cancelling the current source lets an in-flight check or changelog fetch end before the
        // dialog result is delivered.
        _operationCancellation?.Cancel();
        Close(result);
    }

    private void OnCoordinatorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Manifest, state or error changes re-raise the manifest-derived labels and actions;
        // progress changes are copied into the sheet's own properties.
        if (e.PropertyName == nameof(LatestManifest) ||
            e.PropertyName == nameof(UpdateCoordinator.State) ||
            e.PropertyName == nameof(UpdateCoordinator.ErrorMessage))
        {
            OnPropertyChanged(nameof(LatestManifest));
            OnPropertyChanged(nameof(VersionLabel));
            OnPropertyChanged(nameof(PublishedLabel));
            OnPropertyChanged(nameof(CanDownload));
            OnPropertyChanged(nameof(ShowWebsiteAction));
        }
        else if (e.PropertyName == nameof(UpdateCoordinator.DownloadedBytes) ||
                 e.PropertyName == nameof(UpdateCoordinator.DownloadTotalBytes) ||
                 e.PropertyName == nameof(UpdateCoordinator.DownloadBytesPerSecond))
        {
            ForwardDownloadProgress();
        }
    }

    private void ForwardDownloadProgress()
    {
        // All three values are copied on any one change, keeping fraction and label consistent
        // with a single coordinator snapshot.
        DownloadedBytes = _updates.DownloadedBytes;
        DownloadTotalBytes = _updates.DownloadTotalBytes;
        DownloadBytesPerSecond = _updates.DownloadBytesPerSecond;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Localized text is computed on read, so a language switch only needs to re-raise the text
        // properties.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(VersionLabel));
        OnPropertyChanged(nameof(PublishedLabel));
        OnPropertyChanged(nameof(DownloadProgressLabel));
        NotifyCommands();
    }

    private void NotifyCommands()
    {
        CheckForUpdatesCommand.NotifyCanExecuteChanged();
        DownloadAndInstallCommand.NotifyCanExecuteChanged();
    }

    private static string FormatBytesPerSecond(double bytesPerSecond) =>
        bytesPerSecond <= 0 ? "—" : ByteSizeText.Format((long)bytesPerSecond) + "/s";

    public void Dispose()
    {
        // Repeated calls do nothing; the first one stops further checks, detaches from both event
        // sources and cancels the current operation without disposing its source, which its own
        // EndOperation still does.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _updates.PropertyChanged -= OnCoordinatorPropertyChanged;
        _localization.LanguageChanged -= OnLanguageChanged;
        Interlocked.Exchange(ref _operationCancellation, null)?.Cancel();
    }
}
