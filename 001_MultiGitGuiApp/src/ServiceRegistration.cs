/*
 * Builds the application's dependency-injection container around a given storage location service,
 * registering settings and workspace stores, git and Gerrit services, coordinators and view
 * models, all as singletons except GerritHelperViewModel. Several concrete classes are registered
 * once and then exposed under extra interfaces through factory lambdas that resolve the concrete
 * registration, so each of those interfaces shares one instance and its state. A few view models
 * are assembled by hand, each with its own DiffViewModel. An optional callback runs after every
 * default registration, and the provider is built with build-time validation turned on.
 */
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App.Services;
using MultiGitGui.App.Services.Gerrit;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Gerrit;
using MultiGitGui.Core.Feedback;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Batch;
using MultiGitGui.Core.Gerrit.Query;
using MultiGitGui.Core.Gerrit.Security;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;
using MultiGitGui.Core.Update;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.Services;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.App;

/// <summary>
/// Static composition root; the returned ServiceProvider belongs to the caller, and disposing it
/// disposes the singletons the container created itself, but not instances handed to it ready-made
/// such as storage or Loc.Instance.
/// </summary>
internal static class ServiceRegistration
{
    /// <summary>
    /// The storage argument becomes a container singleton as-is; configure may be null, in which
    /// case only the default registrations are used.
    /// </summary>
    public static ServiceProvider Build(
        StorageLocationService storage,
        Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();

        // The same storage object is registered under its concrete type and under
        // IStoragePathProvider, so both resolve to the one instance the caller passed in.
        services.AddSingleton(storage);
        services.AddSingleton<IStoragePathProvider>(storage);
        services.AddSingleton<ISettingsStore, SettingsStore>();
        services.AddSingleton<IWorkspaceStore, WorkspaceStore>();

        // Any registered service that takes an HttpClient receives this single instance, created
        // on first resolve; with an infinite timeout the client never cancels a request on its
        // own, so any time limit has to come from cancellation tokens supplied by callers.
        services.AddSingleton(_ => new System.Net.Http.HttpClient
        {
            BaseAddress = new Uri("https://updates.example/"),
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        });

        services.AddSingleton<IUpdateClient, UpdateClient>();
        services.AddSingleton<IFeedbackClient, FeedbackClient>();

        services.AddSingleton<IOperationLog, OperationLog>();
        services.AddSingleton<IGitEnvironment, GitEnvironment>();
        services.AddSingleton<IOperationTranscriptRecorder, CommandTranscriptRecorder>();
        services.AddSingleton<IGitProcessRunner, GitProcessRunner>();
        services.AddSingleton<ILibGitRepositoryFactory, LibGitRepositoryFactory>();
        services.AddSingleton<IGitQueryService, GitQueryService>();
        // GitCommandService is registered once by its concrete type and the two interfaces below
        // forward to it; registering each interface with its own implementation type would instead
        // create separate instances that share no state.
        services.AddSingleton<GitCommandService>();
        services.AddSingleton<IGitCommandService>(sp => sp.GetRequiredService<GitCommandService>());
        services.AddSingleton<IGitRebaseCommands>(sp => sp.GetRequiredService<GitCommandService>());
        services.AddSingleton<IRebaseSessionService, RebaseSessionService>();
        services.AddSingleton<IGitLfsService, GitLfsService>();
        services.AddSingleton<IGitHistoryService, GitHistoryService>();
        services.AddSingleton<IGerritHookService, GerritHookService>();
        services.AddSingleton<IRepositoryIdentityService, RepositoryIdentityService>();
        services.AddSingleton<IRepositoryOperationScheduler, RepositoryOperationScheduler>();
        services.AddSingleton<IBatchOperationRunner, BatchOperationRunner>();
        // The factory returns the static SystemAppClock.Instance, so every consumer of IAppClock
        // sees the same clock object.
        services.AddSingleton<IAppClock>(_ => SystemAppClock.Instance);
        services.AddSingleton<IRepositoryStateService, RepositoryStateService>();
        // This cache is given SystemAppClock.Instance directly rather than resolving IAppClock, so
        // replacing IAppClock through configure does not change the clock this cache uses.
        services.AddSingleton<IRepositoryMetadataSnapshotCache>(provider => new RepositoryMetadataSnapshotCache(
            provider.GetRequiredService<IRepositoryOperationScheduler>(),
            SystemAppClock.Instance,
            provider.GetRequiredService<IOperationLog>()));
        services.AddSingleton<IRepositoryScanner, RepositoryScanner>();
        services.AddSingleton<RepositoryOperationsService>();
        services.AddSingleton<IFetchBatchRunner, OperationsFetchBatchRunner>();
        services.AddSingleton<IBackgroundFetchService, BackgroundFetchService>();
        services.AddSingleton<StagingService>();
        services.AddSingleton<MergedHistoryService>();
        // Loc.Instance is registered as an existing object; the container hands it out but does
        // not create it.
        services.AddSingleton<ILocalizationService>(Loc.Instance);
        services.AddSingleton<IShellService, ShellService>();
        services.AddSingleton<IQuickTerminalRunner, QuickTerminalRunner>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<TrayService>();
        services.AddSingleton<IRestartService, RestartService>();
        services.AddSingleton<UpdateCoordinator>();
        services.AddSingleton<IUpdateInstallerLauncher, UpdateInstallerLauncher>();
        services.AddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();

        services.AddSingleton<RefreshCoordinator>();
        // ITargetedRefresh forwards to the RefreshCoordinator singleton, so callers using the
        // interface and callers using the concrete type work on one coordinator.
        services.AddSingleton<ITargetedRefresh>(sp => sp.GetRequiredService<RefreshCoordinator>());
        services.AddSingleton<OperationCoordinator>();
        services.AddSingleton<ToastService>();
        services.AddSingleton<LastOperationRecordStore>();
        services.AddSingleton<DialogViewModelFactory>();
        services.AddSingleton<IRepositoryActivity, RefreshActivity>();
        services.AddSingleton<IRefreshSession, RefreshSession>();

        services.AddSingleton<WindowLayoutState>();
        services.AddSingleton<RebaseFlowService>();

        services.AddSingleton<IMachineFingerprintProvider, MachineFingerprintProvider>();
        // The credential store receives the storage instance through IStoragePathProvider together
        // with the machine fingerprint provider.
        services.AddSingleton<IGerritCredentialStore>(sp => new MachineBoundGerritCredentialStore(
            sp.GetRequiredService<IStoragePathProvider>(),
            sp.GetRequiredService<IMachineFingerprintProvider>()));
        services.AddSingleton<IGerritGatewayFactory, GerritGatewayFactory>();
        services.AddSingleton<GerritQueryService>();
        // The batch runner is built with only the gateway factory as its dependency.
        services.AddSingleton<IGerritBatchRunner>(sp =>
            new GerritBatchRunner(sp.GetRequiredService<IGerritGatewayFactory>()));
        services.AddSingleton<LastGerritOperationRecordStore>();
        services.AddSingleton<GerritOperationCoordinator>();
        services.AddSingleton<GerritHelperFactory>();
        // Transient: each resolve yields a new GerritHelperViewModel; if the type implements
        // IDisposable, the root provider keeps every such instance until the provider itself is
        // disposed.
        services.AddTransient<GerritHelperViewModel>();

        // The diff host adapter combines the shell service with the shared WindowLayoutState
        // singleton.
        services.AddSingleton<IDiffHost>(provider => new DiffHostAdapter(
            provider.GetRequiredService<IShellService>(),
            provider.GetRequiredService<WindowLayoutState>()));
        services.AddSingleton<IDiffMediaSource, GitDiffMediaSource>();
        services.AddSingleton<IConflictWorkbenchContinuation, ConflictWorkbenchContinuation>();
        services.AddSingleton<ConflictWorkbenchHost>();
        services.AddSingleton<RebaseWorkbenchHost>();
        // IRebaseSessionGuard forwards to RebaseWorkbenchHost, so ChangesViewModel, which gets the
        // guard, and HistoryViewModel, which gets the host directly, talk to the same object.
        services.AddSingleton<IRebaseSessionGuard>(sp => sp.GetRequiredService<RebaseWorkbenchHost>());
        services.AddSingleton<IDiffToolLauncher, DiffToolLauncher>();
        services.AddSingleton<WorkspaceSidebarViewModel>();
        services.AddSingleton<RepositoryOperationsController>();
        services.AddSingleton<OverviewViewModel>();
        // The DiffViewModel is created inside this factory and never registered, so
        // ChangesViewModel owns a private diff view model; because the registration is a
        // singleton, the factory and that construction run once.
        services.AddSingleton<ChangesViewModel>(provider => new ChangesViewModel(
            provider.GetRequiredService<StagingService>(),
            provider.GetRequiredService<RepositoryOperationsService>(),
            provider.GetRequiredService<IGitQueryService>(),
            provider.GetRequiredService<IGitHistoryService>(),
            provider.GetRequiredService<OperationCoordinator>(),
            provider.GetRequiredService<IDialogService>(),
            provider.GetRequiredService<ILocalizationService>(),
            provider.GetRequiredService<ISettingsStore>(),
            provider.GetRequiredService<IRepositoryMetadataSnapshotCache>(),
            new DiffViewModel(
                provider.GetRequiredService<ILocalizationService>(),
                provider.GetRequiredService<IDiffHost>(),
                provider.GetRequiredService<IDiffMediaSource>()),
            provider.GetRequiredService<WindowLayoutState>(),
            provider.GetRequiredService<IDiffToolLauncher>(),
            provider.GetRequiredService<IShellService>(),
            provider.GetRequiredService<ITargetedRefresh>(),
            provider.GetRequiredService<IRebaseSessionGuard>()));
        // Like ChangesViewModel, HistoryViewModel gets its own DiffViewModel built here, separate
        // from the one in ChangesViewModel, while sharing the diff host, media source and layout
        // state singletons.
        services.AddSingleton<HistoryViewModel>(provider => new HistoryViewModel(
            provider.GetRequiredService<IGitHistoryService>(),
            provider.GetRequiredService<MergedHistoryService>(),
            provider.GetRequiredService<IGitQueryService>(),
            provider.GetRequiredService<IRepositoryOperationScheduler>(),
            provider.GetRequiredService<RepositoryOperationsService>(),
            provider.GetRequiredService<IGitCommandService>(),
            provider.GetRequiredService<OperationCoordinator>(),
            provider.GetRequiredService<RebaseFlowService>(),
            provider.GetRequiredService<IRepositoryStateService>(),
            provider.GetRequiredService<IDialogService>(),
            provider.GetRequiredService<IShellService>(),
            provider.GetRequiredService<ILocalizationService>(),
            provider.GetRequiredService<ISettingsStore>(),
            new DiffViewModel(
                provider.GetRequiredService<ILocalizationService>(),
                provider.GetRequiredService<IDiffHost>(),
                provider.GetRequiredService<IDiffMediaSource>()),
            provider.GetRequiredService<WindowLayoutState>(),
            provider.GetRequiredService<IDiffToolLauncher>(),
            provider.GetRequiredService<RebaseWorkbenchHost>()));
        services.AddSingleton<RefsViewModel>();
        // FilesViewModel is built by hand, resolving each constructor argument in order from
        // registrations above.
        services.AddSingleton<FilesViewModel>(provider => new FilesViewModel(
            provider.GetRequiredService<IShellService>(),
            provider.GetRequiredService<IDialogService>(),
            provider.GetRequiredService<IGitCommandService>(),
            provider.GetRequiredService<IGitQueryService>(),
            provider.GetRequiredService<OperationCoordinator>(),
            provider.GetRequiredService<ILocalizationService>(),
            provider.GetRequiredService<IRepositoryMetadataSnapshotCache>(),
            provider.GetRequiredService<ToastService>(),
            provider.GetRequiredService<WindowLayoutState>(),
            provider.GetRequiredService<IDiffToolLauncher>(),
            provider.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<BlameViewModel>();
        // SearchViewModel gets the batch operation runner so it can use the same shared batch
        // runner as other services.
        services.AddSingleton<SearchViewModel>(provider => new SearchViewModel(
            provider.GetRequiredService<IGitQueryService>(),
            provider.GetRequiredService<IGitHistoryService>(),
            provider.GetRequiredService<IBatchOperationRunner>(),
            provider.GetRequiredService<OperationCoordinator>(),
            provider.GetRequiredService<ILocalizationService>(),
            provider.GetRequiredService<WindowLayoutState>(),
            provider.GetRequiredService<IShellService>()));
        services.AddSingleton<OutputPanelViewModel>();
        services.AddSingleton<TerminalPanelViewModel>();
        // MainWindowViewModel is resolved through its constructor, so every parameter type it
        // declares must be registered somewhere above or by configure.
        services.AddSingleton<MainWindowViewModel>();

        // Running configure last lets a caller add services or replace defaults, since a later
        // registration wins when a single service is resolved; values hard-coded inside factories
        // above, such as SystemAppClock.Instance or the new DiffViewModel instances, are not
        // affected by such replacements.
        configure?.Invoke(services);
        // ValidateOnBuild makes building throw if a constructor-injected registration has a
        // dependency that cannot be resolved; factory lambdas are not run during this check, so a
        // missing service they request only fails when they are first resolved.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }
}
