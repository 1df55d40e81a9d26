using System;
using Avalonia;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.Views;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Services.Gerrit;

/// <summary>
/// Owns the lazy-spawned standalone Gerrit window: creation, positioning from
/// settings, attaching its dialog service to the router, and tearing it all
/// down again. When the window closes on its own, the workspace exit command
/// is executed.
/// </summary>
public sealed class GerritWindowHost
{
    private readonly IServiceProvider _services;
    private readonly GerritDialogRouter _dialogRouter;
    private readonly ILocalizationService _localization;
    private GerritWindow? _window;
    private DialogService? _windowDialogService;
    private bool _cleaningUp;

    public GerritWindowHost(IServiceProvider services, GerritDialogRouter dialogRouter, ILocalizationService localization)
    {
        _services = services;
        _dialogRouter = dialogRouter;
        _localization = localization;
    }

    /// <summary>
    /// The currently alive window, or <see langword="null"/> if not yet shown / already closed.
    /// </summary>
    public GerritWindow? CurrentWindow => _window;

    /// <summary>
    /// True if the window is non-null and still visible.
    /// </summary>
    public bool IsVisible => _window is { IsVisible: true };

    /// <summary>
    /// Creates and shows the window on first call; brings an existing one forward
    /// on subsequent calls. Wires the window's close to ExitGerritWorkspace.
    /// </summary>
    public void Show()
    {
        var store = _services.GetRequiredService<ISettingsStore>();

        if (_window is null)
        {
            var window = new GerritWindow();
            _window = window;
            window.DataContext = _services.GetRequiredService<MainWindowViewModel>();

            var ui = store.Current.Ui;
            WindowScreenFit.ApplyWithPosition(
                window,
                ui.GerritWindowWidth,
                ui.GerritWindowHeight,
                ui.GerritWindowLeft < 0 ? null : ui.GerritWindowLeft,
                ui.GerritWindowTop < 0 ? null : ui.GerritWindowTop,
                minWidth: 900,
                minHeight: 560);
            window.ApplyVisualEffects(ui.EnableVisualEffects);
            window.ApplyWallpaper(ui.WallpaperPath);
            window.ApplyMacWindowChrome();

            var dialogService = new DialogService(
                _localization,
                _services.GetRequiredService<IOperationLog>(),
                _services.GetRequiredService<IShellService>());
            dialogService.Attach(DialogHostFactory.Create(window));
            _windowDialogService = dialogService;
            // From here on, dialogs requested through the router appear in this window until
            // Cleanup resets the target.
            _dialogRouter.SetTarget(dialogService);

            // Subscribed only once, when the window is created; CloseIfOpen detaches it before
            // closing.
            window.Closed += OnWindowClosed;
            window.Show();
            return;
        }

        _window.Show();
        // Show alone does not restore a minimized window, so the state is reset before Activate.
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
    }

    /// <summary>
    /// Closes the window if open, routes dialogs back to the main dialog service
    /// and saves the window bounds. The close handler is detached first so the
    /// workspace exit command is not executed.
    /// </summary>
    public void CloseIfOpen()
    {
        if (_window is null || _cleaningUp)
        {
            return;
        }

        // Guards both re-entry into CloseIfOpen and OnWindowClosed firing during window.Close().
        _cleaningUp = true;
        try
        {
            var window = _window;
            window.Closed -= OnWindowClosed;
            // Cleanup runs before Close, while the window still reports its final size and
            // position.
            Cleanup(window);
            window.Close();
        }
        finally
        {
            _cleaningUp = false;
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // A close started by CloseIfOpen must not run the workspace exit command.
        if (_cleaningUp)
        {
            return;
        }

        var window = _window;
        Cleanup(window);
        // Only a close started by the user reaches this point, so the workspace is exited to
        // match.
        _services.GetRequiredService<MainWindowViewModel>().ExitGerritWorkspaceCommand.Execute(null);
    }

    private void Cleanup(GerritWindow? window)
    {
        // Cleared first so CurrentWindow and IsVisible report no window even while the bounds are
        // being saved.
        _window = null;
        _windowDialogService = null;
        _dialogRouter.SetTarget(_services.GetRequiredService<IDialogService>());

        if (window is not null)
        {
            var store = _services.GetRequiredService<ISettingsStore>();
            store.Update(settings =>
            {
                // Example: a width of 880.4 rounds to 880 and is raised to 900.
                settings.Ui.GerritWindowWidth = Math.Max(900, Math.Round(window.Width));
                settings.Ui.GerritWindowHeight = Math.Max(560, Math.Round(window.Height));
                settings.Ui.GerritWindowLeft = window.Position.X;
                settings.Ui.GerritWindowTop = window.Position.Y;
            });
        }
    }
}
