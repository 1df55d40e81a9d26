/*
 * Boots the standalone diff process as an Avalonia application. Initialize loads the XAML and
 * installs last-chance handlers so task and UI-thread exceptions do not end the process; the main
 * window's content is replaced with the error message instead. OnFrameworkInitializationCompleted
 * reads the command line, removes hidden switches for theme and data directory, and parses the
 * rest. It then creates the window that matches the mode, applies the glass styling and shows it.
 * Closing that window is the only path to Shutdown, so ProgramExitCode is returned as the process
 * exit code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MultiGitGui.Core.DiffTool;
using System;
using System.Linq;
using System.Threading.Tasks;
using MultiGitGui.Core.Git;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.DiffTool;

public class DiffToolApp : Application
{
    private DiffToolArguments _arguments;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Marking unobserved task exceptions as observed keeps them from being escalated when a
        // faulted task is finalized.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => e.SetObserved();
        try
        {
            // Replaces the window's content with the exception text, so a UI-thread failure
            // becomes a visible message rather than a crash.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                try
                {
                    if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                        && desktop.MainWindow is { } window)
                    {
                        window.Content = new Avalonia.Controls.TextBlock
                        {
                            Text = e.Exception.Message,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            Margin = new Avalonia.Thickness(16),
                            Classes = { "muted" },
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                        };
                    }
                }
                catch
                {
                }

                // Set even when swapping the content fails, so the dispatcher never rethrows the
                // exception.
                e.Handled = true;
            };
        }
        catch
        {
        }
    }

    /// <summary>
    /// Passed to Shutdown when the main window closes, so any value stored here before closing
    /// becomes the process exit code.
    /// </summary>
    public static int ProgramExitCode { get; set; }

    internal static MultiGitGui.Core.Storage.IDiffToolWindowStore? WindowStore { get; set; }

    public override void OnFrameworkInitializationCompleted()
    {
        // Skip(1) drops the executable path, which GetCommandLineArgs returns first.
        var diffArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
        var arguments = DiffToolHiddenSwitches.Strip(diffArgs, out var themeOverride, out var dataDirectory);
        if (themeOverride is not null)
        {
            // Only "light", in any letter case, gives Light; any other value, for example "blue",
            // gives Dark.
            RequestedThemeVariant = themeOverride.Equals("light", StringComparison.OrdinalIgnoreCase)
                ? Avalonia.Styling.ThemeVariant.Light
                : Avalonia.Styling.ThemeVariant.Dark;
        }
        _arguments = DiffToolArguments.Parse(arguments);
        // Set before any window is created, so later lookups of the git path use this path and do
        // not search for git.
        if (!string.IsNullOrWhiteSpace(_arguments.GitExecutablePath))
            DiffToolGitExecutable.SetPresetPath(_arguments.GitExecutablePath!);

        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Without this the process could end before the window's Closed handler runs; shutdown
            // happens only through the call below.
            desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
            var localization = new MultiGitGui.Ui.Localization.LocalizationService();
            Loc.Initialize(localization);
            // Help and invalid-argument windows get no store, so they never touch the data
            // directory.
            WindowStore = _arguments.IsValid && !_arguments.ShowHelp
                ? new MultiGitGui.Core.Storage.DiffToolWindowStore(
                    MultiGitGui.Core.Storage.StorageLocationService.Resolve(
                        new MultiGitGui.Core.Bootstrap.BootstrapOptions { DataDirectory = dataDirectory }))
                : null;

            var window = CreateWindow(_arguments, localization, WindowStore);
            desktop.MainWindow = window;
            DiffToolGlass.Enable(window);
            // Closing this window always ends the process, using whatever exit code was set by
            // then.
            window.Closed += (_, _) => desktop.Shutdown(ProgramExitCode);
            AttachEscToClose(window);
            window.Show();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Help and invalid arguments arrive in Diff mode and so open MainWindow, which shows them.
    /// </summary>
    internal static Window CreateWindow(
        DiffToolArguments arguments,
        ILocalizationService localization,
        MultiGitGui.Core.Storage.IDiffToolWindowStore? windowStore) =>
        arguments.Mode switch
        {
            DiffToolMode.Repo => new RepoModeWindow(arguments.RepoPath!, localization, windowStore),
            DiffToolMode.View => new Viewer.TextViewerWindow(
                arguments.RightPath!, localization, windowStore),
            DiffToolMode.ApplyPatch => new PatchApply.PatchApplyWindow(
                arguments.RepoPath!, localization, arguments.ApplyPatchPath!, windowStore),
            _ => new MainWindow(arguments, localization, windowStore)
        };

    /// <summary>
    /// Adds Escape-to-close to any window; it is internal static so other windows can use it too.
    /// </summary>
    internal static void AttachEscToClose(Avalonia.Controls.Window window)
    {
        window.AddHandler(
            Avalonia.Input.InputElement.KeyDownEvent,
            (_, e) =>
            {
                // Only a bare Escape closes the window; Shift+Escape or Ctrl+Escape pass through.
                if (e.Key != Avalonia.Input.Key.Escape || e.KeyModifiers != Avalonia.Input.KeyModifiers.None)
                    return;

                // The handler sees the event after it bubbles up, so if a child control already
                // used Escape, for example to close a popup, the window stays open.
                if (e.Handled)
                    return;

                e.Handled = true;
                window.Close();
            },
            Avalonia.Interactivity.RoutingStrategies.Bubble);
    }
}
