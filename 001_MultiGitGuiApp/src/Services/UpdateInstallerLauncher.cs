using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Update;

namespace MultiGitGui.App.Services;

/// <summary>
/// Starts a downloaded installer in place of the running program.
/// </summary>
public interface IUpdateInstallerLauncher
{
    /// <summary>Whether this installation can be updated by running the manifest's installer.</summary>
    bool CanInstall(UpdateManifest manifest);

    /// <summary>
    /// Starts the installer at <paramref name="installerPath"/> and shuts the program down. False
    /// when the installer could not be started; the program then keeps running.
    /// </summary>
    bool LaunchAndExit(string installerPath, UpdateManifest manifest);
}

/// <summary>
/// Only a Windows installation made by the installer (install.json or its Uninstall key) is
/// updated in place; every other installation is pointed at the download website instead.
/// </summary>
public sealed class UpdateInstallerLauncher : IUpdateInstallerLauncher
{
    /// <summary>The download page lives on the update server.</summary>
    public const string DownloadWebsiteUrl = UpdateClient.ApiBaseUrl;

    private readonly IOperationLog _log;

    public UpdateInstallerLauncher(IOperationLog log)
    {
        _log = log;
    }

    public bool CanInstall(UpdateManifest manifest) =>
        OperatingSystem.IsWindows()
        && manifest.Installer is { File.Length: > 0 }
        && WindowsUpdateLauncher.TryReadCurrentInstallation() is not null;

    public bool LaunchAndExit(string installerPath, UpdateManifest manifest)
    {
        if (!CanInstall(manifest) || !File.Exists(installerPath))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            _log.Warning($"Could not start the installer {installerPath}: {exception.Message}");
            return false;
        }

        _log.Information($"Installer for {manifest.Version} started; shutting down.");
        // The installer replaces the program's files, so the program gets out of its way.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown();
        }

        return true;
    }
}
