using Avalonia.Controls.ApplicationLifetimes;
using System.Diagnostics;

namespace MultiGitGui.App.Services;

/// <summary>Relaunches the current executable, then exits with the supported shutdown path.</summary>
public sealed class RestartService : IRestartService
{
    /// <summary>Starts a replacement process and shuts down through Avalonia's owner of the app lifetime.</summary>
    public void Restart()
    {
        // Release the single-instance mutex BEFORE launching the replacement, so the new process
        // can acquire it instead of handing activation back to this one and exiting.
        App.SingleInstance?.Dispose();
        // Cleared so that nothing later disposes it a second time or treats this process as the
        // primary instance.
        App.SingleInstance = null;

        // Environment.ProcessPath can be null. The main module's file name is the fallback.
        string? processPath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(processPath))
        {
            processPath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
        }

        if (string.IsNullOrEmpty(processPath))
        {
            // Cannot self-relaunch — keep the current process running.
            return;
        }

        // The relaunched process gets the same arguments the current process had.
        var startInfo = new ProcessStartInfo(processPath)
        {
            UseShellExecute = false,
        };
        // Started as "dotnet MultiGitGui.dll", the host needs the assembly's path first.
        if (Path.GetFileNameWithoutExtension(processPath) == "dotnet")
        {
            startInfo.ArgumentList.Add(Environment.GetCommandLineArgs()[0]);
        }

        // ArgumentList passes each argument as a separate value, so no quoting has to be rebuilt.
        foreach (string argument in App.StartupArgs)
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            Process.Start(startInfo);
        }
        catch
        {
            // Launch failed — keep the current process running rather than shutting down to
            // nothing.
            return;
        }

        // Shutdown is only issued under a classic-desktop lifetime.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown();
        }
    }
}
