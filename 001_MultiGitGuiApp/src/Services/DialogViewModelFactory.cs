/*
 * Each method builds a new dialog view model per call from the caller's arguments plus services it
 * pulls from the container at that moment. The only state is the service provider handed to the
 * constructor. No method keeps a view model or a resolved service, so each call goes back to the
 * container. Some methods take localization or the query service from the caller, while others
 * resolve them here. The Gerrit review, topic and submit methods touch no services at all.
 * GetRequiredService throws when a type is not registered, so a missing registration shows up when
 * that dialog is requested, not when the factory is created.
 */
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.App.ViewModels.Dialogs.Gerrit;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Batch;
using MultiGitGui.Core.Gerrit.Security;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Feedback;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;
using MultiGitGui.Core.Update;
using MultiGitGui.Ui.Localization;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace MultiGitGui.App.Services;

/// <summary>
/// Builds transient dialog view models whose constructor dependencies are met entirely from the DI
/// container, so callers don't construct a dialog VM inline and feed it service-resolution boilerplate.
/// </summary>
/// <remarks>
/// Scope is restricted to dialogs that take only DI-resolvable constructor args (scheduler, queries, metadata
/// cache, targets, localization, settings, version, cloner, dialog service, gateway, and similar). Dialogs
/// that need caller-state-derived parameters (for example a file path, a remote URL, or a baseline list) are
/// intentionally not on this factory; they stay constructed at their call sites to keep each one's contract
/// explicit.
/// </remarks>
public sealed class DialogViewModelFactory
{
    /// <summary>
    /// Read by every method when it is called, so whether a dialog gets a shared or a fresh service
    /// follows the container's registrations.
    /// </summary>
    private IServiceProvider _services;

    /// <summary>
    /// The provider is stored as given without a check; a null one fails only when a factory method
    /// first resolves a service.
    /// </summary>
    public DialogViewModelFactory(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Localization is taken from the caller here rather than resolved, so the dialog uses whatever
    /// instance the caller holds.
    /// </summary>
    public InteractiveRebaseDialogViewModel InteractiveRebase(
        string repositoryPath,
        string repositoryName,
        ILocalizationService localization,
        string? presetUpstream = null)
    {
        // The repository path and name are passed through between the resolved services. A null
        // presetUpstream is forwarded unchanged.
        return new InteractiveRebaseDialogViewModel(
            _services.GetRequiredService<IGitHistoryService>(),
            _services.GetRequiredService<IRepositoryOperationScheduler>(),
            _services.GetRequiredService<IRepositoryStateService>(),
            repositoryPath,
            repositoryName,
            localization,
            _services.GetRequiredService<IDialogService>(),
            presetUpstream);
    }

    /// <summary>
    /// The query service and the target list come from the caller. This lets the dialog run against
    /// the same queries and targets the caller is already using.
    /// </summary>
    public StashPickerDialogViewModel StashPicker(
        IGitQueryService queries,
        IReadOnlyList<BatchTarget> targets,
        ILocalizationService localization)
    {
        // Unlike the clean dialog, this one also receives the metadata snapshot cache.
        return new StashPickerDialogViewModel(
            queries,
            _services.GetRequiredService<IRepositoryOperationScheduler>(),
            _services.GetRequiredService<IRepositoryMetadataSnapshotCache>(),
            targets,
            localization,
            _services.GetRequiredService<IDialogService>());
    }

    public CleanDialogViewModel Clean(
        IGitQueryService queries,
        IReadOnlyList<BatchTarget> targets,
        ILocalizationService localization)
    {
        // Same caller-supplied queries, targets and localization as the stash picker, but with no
        // metadata cache.
        return new CleanDialogViewModel(
            queries,
            _services.GetRequiredService<IRepositoryOperationScheduler>(),
            targets,
            localization,
            _services.GetRequiredService<IDialogService>());
    }

    public SettingsDialogViewModel Settings()
    {
        // No caller input: every dependency, localization included, is resolved from the
        // container.
        return new SettingsDialogViewModel(
            _services.GetRequiredService<ISettingsStore>(),
            _services.GetRequiredService<StorageLocationService>(),
            _services.GetRequiredService<IGitEnvironment>(),
            _services.GetRequiredService<IShellService>(),
            _services.GetRequiredService<IDialogService>(),
            _services.GetRequiredService<ILocalizationService>(),
            _services.GetRequiredService<IWorkspaceStore>(),
            _services.GetRequiredService<IRestartService>());
    }

    public UpdateDialogViewModel Update()
    {
        // UpdateCoordinator and OperationCoordinator are requested as concrete classes, so those
        // exact types must be registered.
        return new UpdateDialogViewModel(
            _services.GetRequiredService<UpdateCoordinator>(),
            _services.GetRequiredService<IUpdateClient>(),
            _services.GetRequiredService<ISettingsStore>(),
            _services.GetRequiredService<ILocalizationService>(),
            _services.GetRequiredService<IShellService>(),
            _services.GetRequiredService<IDialogService>(),
            _services.GetRequiredService<OperationCoordinator>(),
            _services.GetRequiredService<IUpdateInstallerLauncher>());
    }

    public FeedbackDialogViewModel Feedback()
    {
        return new FeedbackDialogViewModel(
            _services.GetRequiredService<IFeedbackClient>(),
            _services.GetRequiredService<ILocalizationService>(),
            _services.GetRequiredService<IGitEnvironment>());
    }

    /// <summary>
    /// Without an argument the wizard starts at the Welcome step. Callers can pass a later step to
    /// open the wizard partway through.
    /// </summary>
    public SetupWizardViewModel SetupWizard(
        SetupWizardStep initialStep = SetupWizardStep.Welcome)
    {
        // The default root comes from a static call, not the container. StorageLocationService is
        // resolved twice, once to read Layout and once to pass the service itself. Whether both
        // resolutions return the same instance depends on how it is registered.
        return new SetupWizardViewModel(
            _services.GetRequiredService<IDialogService>(),
            _services.GetRequiredService<ILocalizationService>(),
            StorageLocationService.GetPlatformDefaultRoot(),
            _services.GetRequiredService<StorageLocationService>().Layout,
            _services.GetRequiredService<IGitEnvironment>(),
            _services.GetRequiredService<ISettingsStore>(),
            _services.GetRequiredService<StorageLocationService>(),
            initialStep);
    }

    public GerritConnectionDialogViewModel GerritConnection()
    {
        return new GerritConnectionDialogViewModel(
            _services.GetRequiredService<ISettingsStore>(),
            _services.GetRequiredService<IGerritCredentialStore>(),
            _services.GetRequiredService<IGerritGatewayFactory>(),
            _services.GetRequiredService<ILocalizationService>(),
            _services.GetRequiredService<IDialogService>(),
            _services.GetRequiredService<IShellService>());
    }

    public GerritReviewDialogViewModel GerritReview(IReadOnlyList<GerritChangeSnapshot> snapshots)
    {
        // The snapshots are passed straight through and nothing is resolved. The topic and submit
        // methods below follow the same pattern.
        return new GerritReviewDialogViewModel(snapshots);
    }

    public GerritTopicDialogViewModel GerritTopic(IReadOnlyList<GerritChangeSnapshot> snapshots)
    {
        return new GerritTopicDialogViewModel(snapshots);
    }

    public GerritSubmitDialogViewModel GerritSubmit(IReadOnlyList<GerritChangeSnapshot> snapshots)
    {
        return new GerritSubmitDialogViewModel(snapshots);
    }

    public GerritReviewerDialogViewModel GerritReviewer(IReadOnlyList<GerritChangeSnapshot> snapshots)
    {
        // Unlike the other snapshot-only Gerrit dialogs, the reviewer dialog also gets the gateway
        // factory and settings.
        return new GerritReviewerDialogViewModel(
            snapshots,
            _services.GetRequiredService<IGerritGatewayFactory>(),
            _services.GetRequiredService<ILocalizationService>(),
            _services.GetRequiredService<IDialogService>(),
            _services.GetRequiredService<ISettingsStore>());
    }

    public GerritBatchSummaryViewModel GerritSummary(GerritBatchSummary summary)
    {
        // The summary is handed over as received, next to the shell and settings services.
        return new GerritBatchSummaryViewModel(
            summary,
            _services.GetRequiredService<IShellService>(),
            _services.GetRequiredService<ISettingsStore>());
    }

    /// <summary>
    /// Unlike StashPicker and Clean, the query service is resolved from the container instead of
    /// being supplied by the caller.
    /// </summary>
    public CommitDetailsDialogViewModel CommitDetails(MultiGitGui.App.ViewModels.RepositoryStatusViewModel repository, MultiGitGui.Core.Models.CommitInfo commit)
    {
        // Localization is resolved into a local first and passed as the seventh constructor
        // argument.
        var localization = _services.GetRequiredService<ILocalizationService>();
        return new CommitDetailsDialogViewModel(
            repository,
            commit,
            _services.GetRequiredService<IGitQueryService>(),
            _services.GetRequiredService<IGitProcessRunner>(),
            _services.GetRequiredService<IGitRebaseCommands>(),
            _services.GetRequiredService<IRepositoryOperationScheduler>(),
            localization,
            _services.GetRequiredService<IDiffToolLauncher>(),
            _services.GetRequiredService<MultiGitGui.App.Services.RebaseWorkbenchHost>(),
            _services.GetRequiredService<IRebaseSessionGuard>(),
            _services.GetRequiredService<ITargetedRefresh>());
    }

    public GerritCherryPickDialogViewModel GerritCherryPick(GerritCherryPickChange change, IReadOnlyList<GerritCherryPickRepositorySource> repositories)
    {
        // The change and the repository sources come from the caller; the gateway factory, cache
        // and query service are resolved here.
        return new GerritCherryPickDialogViewModel(
            change,
            repositories,
            _services.GetRequiredService<IGerritGatewayFactory>(),
            _services.GetRequiredService<ILocalizationService>(),
            _services.GetRequiredService<IDialogService>(),
            _services.GetRequiredService<IRepositoryMetadataSnapshotCache>(),
            _services.GetRequiredService<IGitQueryService>());
    }
}
