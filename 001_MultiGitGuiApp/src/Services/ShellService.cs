using MultiGitGui.Core.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using System.Diagnostics;

namespace MultiGitGui.App.Services;

/// <summary>
/// The app-side boundary for launching and integrating with the host platform.
///
/// <para>
/// Every launch hands the executable path and its arguments to the platform process API as
/// separate values. Nothing here is composed into a shell command string, and no overload accepts
/// one, so the commit titles, branch names, paths, remote URLs, and error text that reach these
/// methods cannot change which executable runs or smuggle in extra arguments.
/// </para>
/// </summary>
public sealed class ShellService : IShellService
{
    private readonly IOperationLog _opLog;

    public ShellService(IOperationLog log)
    {
        _opLog = log;
    }

    /// <summary>
    /// Opens the platform file manager at <paramref name="path"/>: a directory is shown as itself
    /// and a file as its containing directory with the file selected.
    /// </summary>
    public void RevealInFileManager(string path)
    {
        // An unresolvable or missing path returns without a log entry.
        if (!TryResolveExisting(path, out string resolved, out bool isFile))
        {
            return;
        }

        try
        {
            PlatformShellLaunch.Start(PlatformShellLaunch.ResolveRevealInFileManager(resolved, isFile));
        }
        catch (Exception ex)
        {
            _opLog.Warning($"Could not open the file manager for {resolved}: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens a terminal whose working directory is <paramref name="path"/> — the directory itself,
    /// or the directory containing it when the path names a file.
    /// </summary>
    public void OpenTerminal(string path)
    {
        if (!TryResolveExisting(path, out string resolved, out bool isFile))
        {
            return;
        }

        // GetDirectoryName returns null for a root path. The resolved path itself is used then.
        string directory = isFile ? Path.GetDirectoryName(resolved) ?? resolved : resolved;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Windows Terminal when installed; the classic console host as the fallback.
                if (!TryStart("wt.exe", ["-d", directory]))
                {
                    // /k keeps the console open after the cd, and /d also switches the drive.
                    Start("cmd.exe", ["/k", "cd", "/d", directory]);
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                Start("open", ["-a", "Terminal", directory]);
            }
            else
            {
                // No universal Linux terminal launcher exists; try the common ones in order.
                if (!TryStart("x-terminal-emulator", ["--working-directory", directory])
                    && !TryStart("gnome-terminal", ["--working-directory", directory])
                    && !TryStart("konsole", ["--workdir", directory]))
                {
                    Start("xterm", ["-e", "cd", directory]);
                }
            }
        }
        catch (Exception ex)
        {
            _opLog.Warning($"Could not open a terminal at {directory}: {ex.Message}");
        }
    }

    /// <summary>Opens a file with its registered default application. Files only.</summary>
    public void OpenWithDefaultApp(string path)
    {
        // Directories are refused here too, not only missing paths.
        if (!TryResolveExisting(path, out string resolved, out bool isFile) || !isFile)
        {
            _opLog.Warning($"Could not open '{path}' with the default application because it is not an existing file.");
            return;
        }

        try
        {
            PlatformShellLaunch.Start(PlatformShellLaunch.ResolveOpenWithDefaultApp(resolved));
        }
        catch (Exception ex)
        {
            _opLog.Warning($"Could not open {resolved} with the default application: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens <paramref name="url"/> in the default browser. Only absolute HTTP(S) URLs are
    /// accepted, so the shell launch never opens a local file or another scheme.
    /// </summary>
    public void OpenUrl(string url)
    {
        // Relative URLs and every scheme other than http and https are rejected before any launch.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? absolute)
            || !(string.Equals(absolute.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(absolute.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            _opLog.Warning($"Could not open invalid URL '{url}'.");
            return;
        }

        try
        {
            // The Uri's checked serialization, not the caller's string: what reaches UseShellExecute is
            // exactly what was validated.
            using Process? process = Process.Start(new ProcessStartInfo { FileName = absolute.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Warn and continue.
            _opLog.Warning($"Could not open {absolute.AbsoluteUri}: {ex.Message}");
        }
    }

    /// <summary>Writes <paramref name="text"/> to the system clipboard.</summary>
    public async Task CopyTextAsync(string text)
    {
        // With no window yet there is no clipboard, and the copy is skipped without logging.
        IClipboard? clipboard = GetClipboard();
        if (clipboard is null)
        {
            return;
        }

        try
        {
            await clipboard.SetTextAsync(text);
        }
        catch (Exception ex)
        {
            _opLog.Warning($"Could not write to the clipboard: {ex.Message}");
        }
    }

    /// <summary>
    /// The clipboard of the main window under a classic-desktop lifetime, otherwise that of the
    /// top level.
    /// </summary>
    private static IClipboard? GetClipboard()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return lifetime.MainWindow?.Clipboard;
        }

        return TopLevel.GetTopLevel(null)?.Clipboard;
    }

    /// <summary>
    /// Resolves <paramref name="path"/> (any relative spelling) to an absolute path and reports
    /// whether it names an existing file or directory.
    /// </summary>
    private static bool TryResolveExisting(string path, out string resolved, out bool isFile)
    {
        // Both outputs are assigned before any return, so a false result never carries a stale
        // path.
        resolved = string.Empty;
        isFile = false;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // A relative path resolves against the current working directory.
            string full = Path.GetFullPath(path);
            // The file check comes first, so isFile is set only for existing files.
            if (File.Exists(full))
            {
                resolved = full;
                isFile = true;
                return true;
            }

            if (Directory.Exists(full))
            {
                resolved = full;
                return true;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
        {
            return false;
        }

        return false;
    }

    private static void Start(string fileName, IReadOnlyList<string> arguments)
    {
        PlatformShellLaunch.Start(new ShellLaunchCommand(fileName, arguments));
    }

    private static bool TryStart(string fileName, IReadOnlyList<string> arguments)
    {
        return PlatformShellLaunch.TryStart(new ShellLaunchCommand(fileName, arguments));
    }
}
