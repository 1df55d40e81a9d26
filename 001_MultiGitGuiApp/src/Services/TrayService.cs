/*
 * Shows an Avalonia system tray icon whose click and "show" entry raise ShowRequested, and whose
 * menu can exit or toggle whether closing the window exits the app. The icon is created lazily on
 * the first Show. If creation throws, the service is marked unavailable and never tries again.
 * Settings and language changes rebuild the menu on the UI thread, so the checkbox and the texts
 * stay current. Dispose unsubscribes from both events and unregisters the icon from the
 * application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Services;

public class TrayService : IDisposable
{
    private readonly ILocalizationService _localization;
    private readonly ISettingsStore _settings;
    private TrayIcon? _icon;
    private bool _disposed;
    private bool _unavailable;

    public TrayService(ILocalizationService localization, ISettingsStore settings)
    {
        _localization = localization;
        _settings = settings;
        _settings.Changed += OnSettingsChanged;
    }

    public event EventHandler? ShowRequested;
    public event EventHandler? ExitRequested;

    /// <summary>
    /// Reports false when no icon has been created yet.
    /// </summary>
    public virtual bool IsVisible => _icon?.IsVisible ?? false;
    public virtual bool IsAvailable => !_unavailable && !_disposed;

    public virtual void Show()
    {
        // Does nothing when the icon cannot be created, which callers can detect through
        // IsAvailable.
        if (!EnsureIcon())
        {
            return;
        }
        if (_icon is not null)
        {
            _icon.IsVisible = true;
        }
    }

    public virtual void Hide()
    {
        if (_icon is not null)
        {
            _icon.IsVisible = false;
        }
    }

    protected void RaiseShowRequested() => ShowRequested?.Invoke(this, EventArgs.Empty);
    protected void RaiseExitRequested() => ExitRequested?.Invoke(this, EventArgs.Empty);

    private bool EnsureIcon()
    {
        if (_icon is not null)
            return true;
        // A missing Application.Current returns false without setting _unavailable, so a later
        // Show can still try again.
        if (_unavailable || _disposed || Application.Current is null)
            return false;
        try
        {
            var icon = new TrayIcon
            {
                ToolTipText = _localization.Get("AppTitle"),
                IsVisible = false,
                Command = new SimpleCommand(() => ShowRequested?.Invoke(this, EventArgs.Empty))
            };
            try
            {
                using var iconStream = AssetLoader.Open(new Uri("avares://MultiGitGui/Assets/app.ico"));
                icon.Icon = new WindowIcon(iconStream);
            }
            catch (Exception)
            {
                // Ignore asset errors; the tray will still expose its context menu commands.
            }
            icon.Menu = BuildMenu();
            var icons = new TrayIcons { icon };
            // Registers this icon as the application's tray icon set; Dispose replaces the set
            // with an empty one.
            TrayIcon.SetIcons(Application.Current!, icons);
            _icon = icon;
            // Subscribes to language changes only after creation succeeds, because RefreshMenu
            // does nothing without an icon.
            _localization.LanguageChanged += OnLanguageChanged;
            return true;
        }
        catch (Exception)
        {
            // No native tray icon could be created for the current OS/backend.
            // Remember the failure so close-to-tray can immediately show the normal UI fallback.
            _unavailable = true;
            _icon = null;
            return false;
        }
    }

    private NativeMenu BuildMenu()
    {
        var menu = new NativeMenu();
        var show = new NativeMenuItem(_localization.Get("TrayShow"));
        show.Click += (_, _) => ShowRequested?.Invoke(this, EventArgs.Empty);

        var exitWithoutTray = new NativeMenuItem(_localization.Get("TrayExitWithoutTray"))
        {
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _settings.Current.Ui.CloseBehavior == CloseBehavior.Exit
        };
        exitWithoutTray.Click += (_, _) => ToggleExitWithoutTray();

        var exit = new NativeMenuItem(_localization.Get("TrayExit"));
        exit.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);

        menu.Items.Add(show);
        menu.Items.Add(exitWithoutTray);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(exit);
        return menu;
    }

    internal void ToggleExitWithoutTray()
    {
        // Any value other than Exit turns into Exit, and Exit turns back into MinimizeToTray.
        var exit = _settings.Current.Ui.CloseBehavior != CloseBehavior.Exit;
        _settings.Update(x => x.Ui.CloseBehavior = exit ? CloseBehavior.Exit : CloseBehavior.MinimizeToTray);
    }

    /// <summary>
    /// Both handlers rebuild the whole menu on the UI thread instead of patching items, so a toggle
    /// from the menu also refreshes its own checkbox through the settings Changed event.
    /// </summary>
    private void OnSettingsChanged(object? sender, AppSettings settings) => UiThread.Post(RefreshMenu);
    private void OnLanguageChanged(object? sender, EventArgs e) => UiThread.Post(RefreshMenu);

    private void RefreshMenu()
    {
        // Changes that arrive before the icon exists are ignored; the menu is built from current
        // settings when it is first created.
        if (_icon is null) return;
        _icon.ToolTipText = _localization.Get("AppTitle");
        _icon.Menu = BuildMenu();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _settings.Changed -= OnSettingsChanged;
        _localization.LanguageChanged -= OnLanguageChanged;
        if (_icon is not null)
        {
            // Empties the application's tray set before disposing the icon, so the application
            // does not keep a reference to a disposed icon.
            if (Application.Current is Application app)
                TrayIcon.SetIcons(app, new TrayIcons());
            _icon.Dispose();
            _icon = null;
        }
    }

    // Minimal ICommand implementation for the tray icon.
    private sealed class SimpleCommand(Action execute) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// The command is always executable, so the event accessors do nothing.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => execute();
    }
}
