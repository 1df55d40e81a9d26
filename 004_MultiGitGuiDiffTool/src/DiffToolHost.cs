/*
 * Implements the diff host interface with fixed answers for the standalone process: no content
 * maximizing, no maximize command and no file history. The property-changed event keeps no
 * subscribers because none of those values ever change. CopyTextAsync looks for a clipboard in
 * turn on the main window, on any open window, then on the main window's TopLevel.
 * OpenWithDefaultApp passes a path to the platform shell.
 */
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using MultiGitGui.Ui.Services;

namespace MultiGitGui.DiffTool;

/// <summary>
/// Minimal host for UI services in the standalone diff process (clipboard only).
/// </summary>
public sealed class DiffToolHost : IDiffHost, INotifyPropertyChanged
{
    public bool IsContentMaximized => false;

    public ICommand? ToggleContentMaximizedCommand => null;

    public bool CanShowFileHistory => false;

    event PropertyChangedEventHandler? INotifyPropertyChanged.PropertyChanged
    {
        add { }
        remove { }
    }

    public async Task CopyTextAsync(string text)
    {
        // Stays null outside a classic desktop lifetime; in that case the copy does nothing.
        IClipboard? clipboard = null;
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            clipboard = desktop.MainWindow?.Clipboard;
            // The first open window that exposes a clipboard is used when the main window has none
            // or is not set yet.
            if (clipboard is null && desktop.Windows.Count > 0)
            {
                foreach (var window in desktop.Windows)
                {
                    if (window.Clipboard is not null)
                    {
                        clipboard = window.Clipboard;
                        break;
                    }
                }
            }
        }

        // Last fallback: asks TopLevel for the main window's clipboard.
        if (clipboard is null)
        {
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            clipboard = Avalonia.Controls.TopLevel.GetTopLevel(lifetime?.MainWindow)?.Clipboard;
        }

        // If no clipboard is found, the text is silently not copied and the task completes
        // normally.
        if (clipboard is not null)
            await clipboard.SetTextAsync(text);
    }

    public void OpenWithDefaultApp(string path)
    {
        // Launch errors are swallowed, so a failed open leaves no trace for the caller.
        try
        {
            MultiGitGui.Core.Services.PlatformShellLaunch.Start(
                MultiGitGui.Core.Services.PlatformShellLaunch.ResolveOpenPath(path));
        }
        catch
        {
        }
    }
}
