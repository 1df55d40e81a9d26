namespace MultiGitGui.Core.Services;

using System.Diagnostics;
using System.ComponentModel;

/// <summary>Resolved shell command: file name plus argument list.</summary>
public readonly record struct ShellLaunchCommand(
    string FileName,
    IReadOnlyList<string> Arguments,
    bool UseShellExecute = false);

/// <summary>
/// Resolves platform-specific executable/arguments for "open a path on the operator's workstation". Windows uses the
/// shell-execute path or `explorer.exe`; macOS uses `open`; Linux uses `xdg-open`. Keeping this as pure resolution
/// means it is testable without spawning a process.
/// </summary>
public static class PlatformShellLaunch
{
    /// <summary>Resolves a plain "open this file or folder in its associated shell" command.</summary>
    public static ShellLaunchCommand ResolveOpenPath(string targetPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(targetPath);

        if (OperatingSystem.IsWindows())
        {
            // With shell execute the path itself is the file name, so Windows opens it with its
            // associated handler.
            return new ShellLaunchCommand(targetPath, [], UseShellExecute: true);
        }

        if (OperatingSystem.IsMacOS())
        {
            return new ShellLaunchCommand("open", [targetPath]);
        }

        return new ShellLaunchCommand("xdg-open", [targetPath]);
    }

    /// <summary>Resolves a "reveal in the host file manager" command.</summary>
    public static ShellLaunchCommand ResolveRevealInFileManager(string targetPath, bool isFile)
    {
        ArgumentException.ThrowIfNullOrEmpty(targetPath);

        if (OperatingSystem.IsWindows())
        {
            return isFile
                ? new ShellLaunchCommand("explorer.exe", ["/select,", targetPath])
                : new ShellLaunchCommand("explorer.exe", [targetPath]);
        }

        if (OperatingSystem.IsMacOS())
        {
            return isFile
                ? new ShellLaunchCommand("open", ["-R", targetPath])
                : new ShellLaunchCommand("open", [targetPath]);
        }

        return isFile
            ? new ShellLaunchCommand("xdg-open", [Path.GetDirectoryName(targetPath) ?? targetPath])
            : new ShellLaunchCommand("xdg-open", [targetPath]);
    }

    /// <summary>Resolves opening a file with its default application.</summary>
    public static ShellLaunchCommand ResolveOpenWithDefaultApp(string targetPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(targetPath);

        if (OperatingSystem.IsWindows())
        {
            return new ShellLaunchCommand(targetPath, [], UseShellExecute: true);
        }

        if (OperatingSystem.IsMacOS())
        {
            return new ShellLaunchCommand("open", [targetPath]);
        }

        return new ShellLaunchCommand("xdg-open", [targetPath]);
    }

    /// <summary>Starts the resolved command. Exceptions from missing binaries are left for the caller to report.</summary>
    public static void Start(ShellLaunchCommand command)
    {
        ProcessStartInfo startInfo = new()
        {
            FileName = command.FileName,
            UseShellExecute = command.UseShellExecute
        };

        foreach (string argument in command.Arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using Process? process = Process.Start(startInfo);
    }

    /// <summary>
    /// Tries to start the resolved command: returns `false` if the executable or file association is missing so the
    /// caller can show a single concise status instead of crashing the UI thread.
    /// </summary>
    public static bool TryStart(ShellLaunchCommand command)
    {
        try
        {
            Start(command);
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or FileNotFoundException)
        {
            return false;
        }
    }
}
