/*
 * Builds the app's service graph by hand over a temp data folder, a bare repository and two
 * working repositories that each name the bare one as origin. It then checks three things:
 * OperationCoordinator records a fetch batch, RefreshCoordinator picks up an edit made on disk,
 * and BackgroundFetchService does not loop on a cancelled result. The constructor shares one
 * runner, scheduler, log and transcript among all services, so the coordinator, the operations
 * service and the state service see the same data. xUnit builds a fresh instance for each test, so
 * every test starts from clean repositories, and Dispose deletes them afterwards.
 */
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Tests;

/// <summary>
/// The program's operation and refresh coordinators against real repositories, joined with the
/// constructors ServiceRegistration uses on a temp data folder.
/// </summary>
public sealed class CoordinatorTests : IDisposable
{
    /// <summary>
    /// Settings and the operation log take their paths from this folder through the storage
    /// location resolved in the constructor.
    /// </summary>
    private readonly TempFolder _data = new();
    private readonly GitRepoFixture _remote = new(bare: true);
    private readonly GitRepoFixture _first = new();
    private readonly GitRepoFixture _second = new();
    private readonly RepositoryStateService _state;
    private readonly RefreshCoordinator _refresh;
    /// <summary>
    /// The coordinator writes to this store, and the tests read back from it the record of the last
    /// batch.
    /// </summary>
    private readonly LastOperationRecordStore _lastOperation = new();
    private readonly OperationCoordinator _coordinator;
    private readonly RepositoryOperationsService _operations;

    public CoordinatorTests()
    {
        // Every store built below gets this one location, so nothing is read from or written to
        // the user's real data folder.
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path]));
        var settings = new SettingsStore(storage);
        var log = new OperationLog(storage);
        var transcript = new CommandTranscriptRecorder();
        var runner = new GitProcessRunner(new GitEnvironment(settings), transcript, log);
        var queries = new GitQueryService(runner);
        var identities = new RepositoryIdentityService(runner);
        // The same scheduler goes to the state service, the operations service, the batch runner
        // and the metadata cache.
        var scheduler = new RepositoryOperationScheduler(identities, settings);
        _state = new RepositoryStateService(queries, scheduler, identities);
        _operations = new RepositoryOperationsService(
            new GitCommandService(runner),
            queries,
            new BatchOperationRunner(scheduler, log, transcript),
            _state,
            new GerritHookService(new LibGitRepositoryFactory(settings)),
            scheduler,
            new RepositoryMetadataSnapshotCache(scheduler, SystemAppClock.Instance, log));
        var ui = new AvaloniaUiDispatcher();
        var backgroundFetch = new BackgroundFetchService(new OperationsFetchBatchRunner(_operations), _state, settings, log);
        _refresh = new RefreshCoordinator(settings, _state, backgroundFetch, log, ui);
        // DialogService needs the main window, which is not built yet; a batch that succeeds shows no dialog.
        _coordinator = new OperationCoordinator(
            null!, log, Loc.Instance, new ToastService(SystemAppClock.Instance, ui), transcript, _lastOperation, _refresh);

        // One commit gives each repository a HEAD and a clean a.txt. Origin is the bare
        // repository, which has no commits, so the fetch has nothing to download but must still
        // succeed.
        foreach (var repo in new[] { _first, _second })
        {
            repo.Write("a.txt", "one\n");
            repo.Commit("first");
            repo.Git("remote", "add", "origin", _remote.Path);
        }
    }

    public void Dispose()
    {
        // The refresh coordinator is disposed before the folders it reads are deleted.
        _refresh.Dispose();
        _first.Dispose();
        _second.Dispose();
        _remote.Dispose();
        _data.Dispose();
    }

    [Fact]
    public async Task Batch_over_two_repositories_records_one_row_per_repository()
    {
        var targets = new[] { Target(_first.Path, "first"), Target(_second.Path, "second") };

        // RunAsync takes a display name, the target count and a delegate that receives the
        // coordinator's progress sink and token. The summary it returns must be the same object it
        // stores as the last operation.
        var summary = await _coordinator.RunAsync(
            "Fetch",
            targets.Length,
            (progress, token) => _operations.FetchAsync(targets, new FetchRequest { Remote = "origin" }, progress, token));

        Assert.NotNull(summary);
        var record = _lastOperation.Current;
        Assert.NotNull(record);
        Assert.Same(summary, record.Summary);
        // Both sides are sorted, so the check ignores the order in which the batch reports its
        // items.
        Assert.Equal(
            targets.Select(t => t.RepositoryPath).Order(),
            record.Summary!.Items.Select(i => i.Target.RepositoryPath).Order());
        Assert.All(record.Summary.Items, item => Assert.Equal(RepositoryOperationState.Success, item.State));
        // By the time RunAsync completes, the busy flag has been cleared.
        Assert.False(_coordinator.IsRunning);
    }

    [Fact]
    public async Task Refresh_reads_a_change_made_outside_the_program()
    {
        var row = new RepositoryStatusViewModel(new RepositoryEntry { Path = _first.Path }, "project", Loc.Instance);
        // This first refresh takes a clean baseline. Without it, TryGet would return null and the
        // ! dereference below would throw.
        await _refresh.RefreshNodesAsync([row]);
        Assert.False(_state.TryGet(_first.Path)!.IsDirty);

        _first.Write("a.txt", "changed elsewhere\n");
        await _refresh.RefreshNodesAsync([row]);

        var snapshot = _state.TryGet(_first.Path);
        Assert.NotNull(snapshot);
        // A single modified tracked file must show up as exactly one unstaged entry.
        Assert.Equal(1, snapshot.UnstagedCount);
    }

    [Fact]
    public async Task A_background_fetch_the_runner_reports_cancelled_is_not_run_again_and_again()
    {
        // A separate fetch service is built over the fake runner but shares _state, so only its
        // queue loop is under test.
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path]));
        var runner = new CancellingFetchRunner();
        var fetch = new BackgroundFetchService(runner, _state, new SettingsStore(storage), new OperationLog(storage));
        var cancelled = new TaskCompletionSource();
        // TrySetResult tolerates the event firing more than once.
        fetch.ItemChanged += (_, change) =>
        {
            if (change.State == BackgroundFetchItemState.Canceled) cancelled.TrySetResult();
        };

        fetch.Enqueue([Target(_first.Path, "first")], "test");
        // The ten-second bound makes a service that never reports cancellation fail rather than
        // hang.
        await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The extra half second gives a looping service time to start a second run, which Runs
        // would then count.
        await Task.Delay(500);
        // The service is disposed before the count is read, so no late run can race the assertion.
        await fetch.DisposeAsync();

        Assert.Equal(1, runner.Runs);
    }

    /// <summary>A fetch runner whose every target comes back cancelled while the drain itself is not.</summary>
    private sealed class CancellingFetchRunner : IFetchBatchRunner
    {
        /// <summary>
        /// This is a public field so Interlocked.Increment can take it by ref.
        /// </summary>
        public int Runs;

        public Task<BatchSummary> RunFetchAsync(IReadOnlyList<BatchTarget> targets, FetchRequest request,
            IProgress<BatchItemUpdate> progress, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Runs);
            // The task completes normally with every item Canceled, so only the items, not the
            // drain, report cancellation.
            return Task.FromResult(new BatchSummary
            {
                OperationName = "Fetch",
                Duration = TimeSpan.Zero,
                Items = [.. targets.Select(target => new BatchItemUpdate { Target = target, State = RepositoryOperationState.Canceled })],
            });
        }
    }

    private static BatchTarget Target(string path, string name) => new() { RepositoryPath = path, RepositoryName = name };
}
