/*
 * Boots the desktop application by first hooking crash reporting into the UI dispatcher, the app
 * domain and the task scheduler, then installing the visual style and starting StartAsync without
 * awaiting it. StartAsync builds the service container from the resolved storage, applies
 * language, theme and fonts before the main window exists, and then shows the window and runs the
 * awaited startup steps in a fixed order. Settings changes are diffed against a cloned snapshot of
 * the last applied settings, so only the appearance parts that differ are reapplied, always on the
 * UI thread. A second-instance activation either restores the existing window or is parked in a
 * flag until the window is shown. On desktop exit, Shutdown unhooks the settings handler, saves
 * the workspace, disposes the tray and then disposes the container.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App.Services;
using MultiGitGui.App.Views;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Storage;
namespace MultiGitGui.App;
public partial class App : Application
{
    /// <summary>
    /// Holds a copy of the desktop arguments made in StartAsync, so it stays empty until StartAsync
    /// reaches that step.
    /// </summary>
    internal static string[] StartupArgs { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// StartAsync subscribes to its activation event only if this is already set when StartAsync
    /// runs; a value assigned afterwards is never subscribed here.
    /// </summary>
    internal static SingleInstanceCoordinator? SingleInstance { get; set; }
    /// <summary>
    /// Shutdown clears this before disposing the container, so a second Shutdown returns early and
    /// OnSettingsChanged then skips the language step.
    /// </summary>
    private ServiceProvider? _services;
    private MultiGitGui.Core.Settings.ISettingsStore? _settings;
    /// <summary>
    /// Clone of the last applied settings that OnSettingsChanged compares against; while it is
    /// null, every appearance part counts as changed.
    /// </summary>
    private MultiGitGui.Core.Settings.AppSettings? _previousSettings;
    private MainWindow? _mainWindow;
    /// <summary>
    /// Set by OnActivationRequested when no window exists yet, and consumed once by StartAsync
    /// right after the window is shown.
    /// </summary>
    private bool _pendingActivation;
    /// <summary>
    /// Replaced in StartAsync once the operation log exists; until then an unhandled UI-thread
    /// exception goes only to CrashReporter.
    /// </summary>
    internal static Action<Exception>? UiThreadExceptionLogger { get; set; }
    public override void Initialize()
    {
        Name = "MultiGitGui";
        AvaloniaXamlLoader.Load(this);
        MultiGitGui.Ui.Controls.EmptyToolTip.Register();
    }
    public override void OnFrameworkInitializationCompleted()
    {
        // Backdrop sampling failures reach the crash reporter from the start; StartAsync adds an
        // operation-log sink for them later.
        MultiGitGui.Ui.Controls.BackdropSampling.FailureReporter = CrashReporter.Report;
        // Any exception thrown while subscribing is ignored, so startup carries on without the
        // UI-thread handler.
        try
        {
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                CrashReporter.Report(e.Exception);
                UiThreadExceptionLogger?.Invoke(e.Exception);
                // Marks the exception handled after reporting and logging it, so the dispatcher
                // does not rethrow it.
                e.Handled = true;
            };
        }
        catch
        {
        }
        // This handler can only report; exception objects that are not Exception instances are
        // ignored.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception exception)
            {
                CrashReporter.Report(exception);
            }
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CrashReporter.Report(e.Exception);
            // Marks the task exception observed once it has been reported.
            e.SetObserved();
        };
        // Under a non-desktop lifetime none of the window, tray or services startup below runs.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }
        // During startup only an explicit Shutdown call ends the app; StartAsync later switches
        // macOS to close-with-main-window.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Exit runs the Shutdown cleanup, which saves the workspace and disposes the services.
        desktop.Exit += (_, _) => Shutdown();
        // Not awaited; StartAsync catches every exception itself, reports it and exits with code
        // 1.
        // The visual style's pack installs once, before any window exists.
        MultiGitGui.Ui.Theming.VisualStyleRuntime.Install(this, StartupVisualStyleProbe.Resolve(desktop.Args ?? Array.Empty<string>()));
        _ = StartAsync(desktop);
        base.OnFrameworkInitializationCompleted();
    }
    /// <summary>
    /// Runs synchronously up to the first await, so the window is built and shown before any
    /// startup dialog or git refresh begins. Any exception from any step, including those awaited
    /// steps, is reported and ends the app with exit code 1.
    /// </summary>
    internal async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            var options = BootstrapOptions.Parse(desktop.Args ?? Array.Empty<string>());
            // ToArray makes a new array, so later changes to desktop.Args do not reach
            // StartupArgs.
            StartupArgs = desktop.Args?.ToArray() ?? Array.Empty<string>();
            if (SingleInstance is { } coordinator) coordinator.ActivationRequested += OnActivationRequested;
            var storage = StorageLocationService.Resolve(options);
            // Crash reports go to the temp fallback until this line sets the storage logs
            // directory.
            CrashReporter.UseDirectory(storage.EnsureDirectory(StorageCategory.Logs));
            var services = ServiceRegistration.Build(storage);
            _services = services;
            var operationLog = services.GetRequiredService<MultiGitGui.Core.Services.IOperationLog>();
            // From here on unhandled UI-thread exceptions are also written to the operation log as
            // errors.
            UiThreadExceptionLogger = ex => operationLog.Error($"Unhandled UI thread exception: {ex.Message}");
            MultiGitGui.Ui.Controls.BackdropSampling.FailureOperationLogger = message => operationLog.Error(message);
            MacWindowChrome.DiagnosticLogger = message => operationLog.Information(message);
            var settings = services.GetRequiredService<MultiGitGui.Core.Settings.ISettingsStore>();
            _settings = settings;
            // The snapshot is cloned before subscribing, so the first Changed event compares
            // against the settings as they were at startup.
            _previousSettings = settings.Current.Clone();
            settings.Changed += OnSettingsChanged;
            var localization = services.GetRequiredService<MultiGitGui.Ui.Localization.ILocalizationService>();
            // Language, theme, fonts and backdrop mode are applied before the MainWindow is
            // constructed, so the window is created with them already in place.
            localization.SetLanguage(settings.Current.Ui.Language);
            ApplyTheme(settings.Current.Ui.Theme);
            UiFontResources.Apply(this, settings.Current.Ui);
            MultiGitGui.Ui.Controls.BackdropSourceMode.Apply(settings.Current.Ui.EnableLiveBackdrop);
            var startupSnapshot = StartupEnvironmentSnapshot.Format(settings.Current, localization);
            operationLog.Information(startupSnapshot);
            // By this point CrashReporter prefers the logs directory set above, falling back to
            // the temp folder only if writing there fails.
            CrashReporter.WritePersistentDiagnostic("startup-environment.log", startupSnapshot);
            var window = new MainWindow();
            var dialogs = services.GetRequiredService<MultiGitGui.App.Services.IDialogService>();
            var tray = services.GetRequiredService<MultiGitGui.App.Services.TrayService>();
            ((DialogService)dialogs).Attach(window);
            window.AttachShellServices(settings, tray);
            window.DataContext = services.GetRequiredService<MultiGitGui.App.ViewModels.MainWindowViewModel>();
            window.ApplyPlacement(settings.Current.Ui);
            desktop.MainWindow = window;
            _mainWindow = window;
            var mainViewModel = (MultiGitGui.App.ViewModels.MainWindowViewModel)window.DataContext;
            // The About and Preferences items are wired only when the application's native menu
            // has at least two entries and both of the first two are NativeMenuItem; with a single
            // entry the wiring is skipped.
            if (NativeMenu.GetMenu(this) is { Items.Count: >= 2 } appMenu &&
                appMenu.Items[0] is NativeMenuItem aboutItem &&
                appMenu.Items[1] is NativeMenuItem preferencesItem)
            {
                MacNativeMenus.WireApplicationMenu(this, aboutItem, preferencesItem, mainViewModel);
            }
            MacNativeMenus.ConfigureDockMenu(this, window, localization);
            window.ApplyMacWindowChrome();
            // On macOS closing the main window ends the app; on other platforms the
            // explicit-shutdown mode is kept.
            desktop.ShutdownMode = OperatingSystem.IsMacOS() ? ShutdownMode.OnMainWindowClose : ShutdownMode.OnExplicitShutdown;
            // Clearing _mainWindow makes later activations set the pending flag instead of
            // restoring. Shutdown is requested only if this window is still the desktop main
            // window, so closing a window that has since been replaced does not end the app.
            window.Closed += (_, _) =>
            {
                _mainWindow = null;
                if (ReferenceEquals(desktop.MainWindow, window))
                {
                    desktop.Shutdown();
                }
            };
            window.Show();
            // On macOS the Dock menu offers the Show action instead of a tray icon.
            if (!OperatingSystem.IsMacOS()) tray.Show();
            // Applies an activation that was parked before the window existed, then clears the
            // flag so it runs only once.
            if (_pendingActivation)
            {
                _pendingActivation = false;
                window.RestoreFromTray();
            }
            // These four steps run one after another: storage problems are shown first, then git
            // is refreshed, then the setup wizard may be offered, and last the initial status is
            // loaded.
            await ReportStartupProblemsAsync(services, storage);
            await services.GetRequiredService<MultiGitGui.Core.Git.IGitEnvironment>().RefreshAsync(CancellationToken.None);
            await MaybeShowSetupWizardAsync(services);
            await services.GetRequiredService<MultiGitGui.App.ViewModels.MainWindowViewModel>().RefreshInitialStatusAsync();
        }
        catch (Exception exception)
        {
            CrashReporter.Report(exception);
            desktop.Shutdown(1);
        }
    }
    private static async Task MaybeShowSetupWizardAsync(IServiceProvider services)
    {
        var settings = services.GetRequiredService<MultiGitGui.Core.Settings.ISettingsStore>();
        // The wizard is offered only until the settings record it as completed.
        if (settings.Current.Ui.SetupWizardCompleted) return;
        var main = services.GetRequiredService<MultiGitGui.App.ViewModels.MainWindowViewModel>();
        await main.OfferSetupWizardAsync(MultiGitGui.App.ViewModels.Dialogs.SetupWizardStep.Welcome);
    }
    /// <summary>
    /// Collects storage diagnostics, settings load messages and workspace load messages into one
    /// list, logging each one as it goes. Storage diagnostics with Error severity are logged as
    /// errors and all others as warnings. If anything was collected, one error dialog shows them
    /// separated by blank lines, so the problems A and B appear as A, an empty line, then B.
    /// </summary>
    private static async Task ReportStartupProblemsAsync(IServiceProvider services, StorageLocationService storage)
    {
        var localization = services.GetRequiredService<MultiGitGui.Ui.Localization.ILocalizationService>();
        var operationLog = services.GetRequiredService<MultiGitGui.Core.Services.IOperationLog>();
        var problems = new System.Collections.Generic.List<string>();
        foreach (var diagnostic in storage.Diagnostics)
        {
            problems.Add(diagnostic.Message);
            if (diagnostic.Severity == StorageDiagnosticSeverity.Error) operationLog.Error(diagnostic.Message);
            else operationLog.Warning(diagnostic.Message);
        }
        foreach (var problem in services.GetRequiredService<MultiGitGui.Core.Settings.ISettingsStore>().LoadMessages)
        {
            problems.Add(problem);
            operationLog.Warning(problem);
        }
        foreach (var problem in services.GetRequiredService<MultiGitGui.Core.Services.IWorkspaceStore>().LoadMessages)
        {
            problems.Add(problem);
            operationLog.Warning(problem);
        }
        // With no problems, no dialog is shown.
        if (problems.Count > 0)
        {
            await services.GetRequiredService<MultiGitGui.App.Services.IDialogService>()
                .ShowMessageAsync(localization.Get("StorageProblems"), string.Join(Environment.NewLine + Environment.NewLine, problems), isError: true);
        }
    }

    private void OnActivationRequested(object? sender, EventArgs e)
    {
        // Both the window check and the flag write happen on the UI thread, so they cannot
        // interleave with StartAsync's synchronous part.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_mainWindow is { } window)
            {
                window.RestoreFromTray();
                return;
            }
            // The activation arrived before the window was built (cold start); apply it once
            // the main window exists.
            _pendingActivation = true;
        });
    }

    private void OnSettingsChanged(object? sender, MultiGitGui.Core.Settings.AppSettings settings)
    {
        MultiGitGui.App.Services.UiThread.Post(() =>
        {
            // With a null snapshot every flag below is true, so everything is reapplied.
            var previous = _previousSettings;
            var themeChanged = previous is null || ShellAppearance.NeedsTheme(previous, settings);
            var languageChanged = previous is null || ShellAppearance.NeedsLanguage(previous, settings);
            var fontsChanged = previous is null || ShellAppearance.NeedsFonts(previous, settings);
            var visualEffectsChanged = previous is null || ShellAppearance.NeedsApplyVisualEffects(previous, settings);
            var backdropChanged = previous is null || ShellAppearance.NeedsLiveBackdrop(previous, settings);
            var reduceMotionChanged = previous is null || ShellAppearance.NeedsReduceMotion(previous, settings);
            var wallpaperChanged = previous is null || ShellAppearance.NeedsWallpaper(previous, settings);
            // The snapshot is replaced before any change is applied, so the next event compares
            // against these settings even if a later step throws.
            _previousSettings = settings.Clone();
            if (languageChanged && _services is not null)
            {
                // GetService returns null when no localization service is registered, and the call
                // is then skipped; any exception from SetLanguage is ignored.
                try { _services.GetService<MultiGitGui.Ui.Localization.ILocalizationService>()?.SetLanguage(settings.Ui.Language); }
                catch { }
            }
            if (themeChanged) ApplyTheme(settings.Ui.Theme);
            if (fontsChanged) UiFontResources.Apply(this, settings.Ui);
            // Window-level effects are applied only when the desktop main window is a MainWindow;
            // otherwise only the reduce-motion resource is updated.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow window })
            {
                if (backdropChanged) window.ApplyBackdropSource(settings.Ui.EnableLiveBackdrop);
                // A backdrop change also forces the visual effects to be reapplied.
                if (visualEffectsChanged || backdropChanged) window.ApplyVisualEffects(settings.Ui.EnableVisualEffects);
                if (reduceMotionChanged)
                {
                    // The reduce-motion value is stored as an application resource as well as
                    // being pushed to the window.
                    if (Avalonia.Application.Current is not null)
                        Avalonia.Application.Current.Resources["MggReduceMotion"] = settings.Ui.ReduceMotion;
                    window.SetReduceMotion(settings.Ui.ReduceMotion);
                }
                if (wallpaperChanged) window.ApplyWallpaper(settings.Ui.WallpaperPath);
            }
            else if (reduceMotionChanged && Avalonia.Application.Current is not null)
            {
                Avalonia.Application.Current.Resources["MggReduceMotion"] = settings.Ui.ReduceMotion;
            }
        });
    }
    private void ApplyTheme(MultiGitGui.Core.Settings.ThemePreference preference)
    {
        // Any preference other than Light or Dark maps to Default, which lets Avalonia follow the
        // platform theme.
        RequestedThemeVariant = preference switch
        {
            MultiGitGui.Core.Settings.ThemePreference.Light => Avalonia.Styling.ThemeVariant.Light,
            MultiGitGui.Core.Settings.ThemePreference.Dark => Avalonia.Styling.ThemeVariant.Dark,
            _ => Avalonia.Styling.ThemeVariant.Default
        };
    }
    /// <summary>
    /// Taking the container and nulling the field first makes a repeated call skip everything but
    /// the unsubscribe. Each cleanup step has its own try block, so a failing save or tray dispose
    /// still lets the later steps run.
    /// </summary>
    private void Shutdown()
    {
        if (_settings is not null) _settings.Changed -= OnSettingsChanged;
        var services = _services;
        _services = null;
        if (services is null) return;
        try { services.GetRequiredService<MultiGitGui.Core.Services.IWorkspaceStore>().Save(); }
        catch (Exception) { }
        try { services.GetRequiredService<TrayService>().Dispose(); }
        catch (Exception) { }
        // Some singletons are only IAsyncDisposable, which a plain Dispose refuses; the wait is
        // bounded so a stuck service cannot hold the exit.
        try { Task.Run(() => services.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5)); }
        catch (Exception) { }
    }
}
