using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Update;

namespace MultiGitGui.App.Services;

/// <summary>Where the shared update check and download stand.</summary>
public enum UpdateCoordinatorState
{
    Idle,
    Checking,
    Checked,
    Downloading,
    Downloaded,
    Failed
}

/// <summary>
/// Owns the one update check and installer download of the process, so the startup check and the
/// update dialog share their result and a download started by one is awaited by the other.
/// </summary>
public sealed partial class UpdateCoordinator : ObservableObject, IDisposable
{
    /// <summary>Background checks run at most this often; a check the user asks for always runs.</summary>
    private static readonly TimeSpan BackgroundCheckInterval = TimeSpan.FromDays(1);

    private readonly IUpdateClient _client;
    private readonly ISettingsStore _settings;
    private readonly IOperationLog _log;
    private readonly CancellationTokenSource _lifetime = new();
    private Task<string>? _download;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate))]
    private UpdateManifest? _latest;

    [ObservableProperty]
    private UpdateCoordinatorState _state;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private long _downloadedBytes;

    [ObservableProperty]
    private long _downloadTotalBytes;

    [ObservableProperty]
    private double _downloadBytesPerSecond;

    public UpdateCoordinator(IUpdateClient client, ISettingsStore settings, IOperationLog log)
    {
        _client = client;
        _settings = settings;
        _log = log;
    }

    /// <summary>The running program's version, for example "1.4.0".</summary>
    public string CurrentVersion { get; } = typeof(UpdateCoordinator).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Whether the last check found a version newer than the running one.</summary>
    public bool HasUpdate => Latest?.Version is { Length: > 0 } version && UpdateVersion.IsNewer(version, CurrentVersion);

    /// <summary>
    /// Asks the update server for the newest version. A background check
    /// (<paramref name="userInitiated"/> false) is skipped when the user turned reminders off or
    /// another check ran within the last day. Returns false when the check failed, with the reason
    /// in <see cref="ErrorMessage"/>.
    /// </summary>
    public async Task<bool> CheckNowAsync(bool userInitiated, CancellationToken cancellationToken)
    {
        var update = _settings.Current.Update;
        if (!userInitiated && (update.NeverRemind || CheckedRecently(update.LastCheckUtc)))
        {
            return true;
        }

        State = UpdateCoordinatorState.Checking;
        ErrorMessage = null;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            var latest = await _client.GetLatestAsync(linked.Token);
            // A newer manifest makes a download of an older one useless.
            if (!string.Equals(latest?.Version, Latest?.Version, StringComparison.Ordinal))
            {
                _download = null;
            }

            Latest = latest;
            State = UpdateCoordinatorState.Checked;
            _settings.Update(s => s.Update.LastCheckUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            return true;
        }
        catch (OperationCanceledException)
        {
            State = UpdateCoordinatorState.Idle;
            throw;
        }
        catch (Exception exception)
        {
            State = UpdateCoordinatorState.Failed;
            ErrorMessage = exception.Message;
            _log.Warning("Update check failed: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Downloads the latest installer, or joins the download already running, and returns the
    /// verified file's path. The download belongs to the coordinator: closing a dialog does not
    /// stop it, disposing the coordinator does.
    /// </summary>
    public Task<string> EnsureDownloadedAsync()
    {
        if (Latest?.Installer is not { } installer)
        {
            throw new InvalidOperationException("No update installer is known; check for updates first.");
        }

        return _download ??= DownloadAsync(installer);
    }

    private async Task<string> DownloadAsync(UpdateInstallerManifest installer)
    {
        State = UpdateCoordinatorState.Downloading;
        ErrorMessage = null;
        DownloadedBytes = 0;
        DownloadTotalBytes = installer.Size;
        DownloadBytesPerSecond = 0;
        // Created on the caller's thread, so reports come back to it.
        var progress = new Progress<DownloadProgress>(p =>
        {
            DownloadedBytes = p.BytesDownloaded;
            DownloadTotalBytes = p.TotalBytes;
            DownloadBytesPerSecond = p.BytesPerSecond;
        });
        try
        {
            var path = await _client.DownloadInstallerAsync(installer, progress, _lifetime.Token);
            State = UpdateCoordinatorState.Downloaded;
            return path;
        }
        catch (Exception exception)
        {
            // A failed download is forgotten, so the next request starts a fresh one.
            _download = null;
            State = exception is OperationCanceledException ? UpdateCoordinatorState.Checked : UpdateCoordinatorState.Failed;
            ErrorMessage = exception is OperationCanceledException ? null : exception.Message;
            throw;
        }
    }

    private static bool CheckedRecently(string? lastCheckUtc) =>
        DateTimeOffset.TryParse(lastCheckUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var last)
        && DateTimeOffset.UtcNow - last < BackgroundCheckInterval;

    public void Dispose()
    {
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
