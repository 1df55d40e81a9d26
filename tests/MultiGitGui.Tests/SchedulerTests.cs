/*
 * Queues four local reads on four fresh repositories while local parallelism is 1, raises it to 3
 * through the settings store, and checks that the scheduler starts exactly two more without being
 * asked again. Each callback counts itself as running and then blocks on one shared completion
 * source, so the live count measures how many the scheduler lets through.
 */
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Tests;

public class SchedulerTests
{
    [Fact]
    public async Task Local_work_never_exceeds_the_capacity_and_follows_a_capacity_change()
    {
        using var data = new TempFolder();
        var repos = Enumerable.Range(0, 4).Select(_ => new GitRepoFixture()).ToList();
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", data.Path]));
        var settings = new SettingsStore(storage);
        settings.Update(s => s.Concurrency.LocalParallelism = 1);
        var runner = new GitProcessRunner(new GitEnvironment(settings), new CommandTranscriptRecorder(), new OperationLog(storage));
        using var scheduler = new RepositoryOperationScheduler(new RepositoryIdentityService(runner), settings);

        var running = 0;
        var peak = 0;
        var release = new TaskCompletionSource();
        var work = repos.Select(repo => scheduler.RunAsync(repo.Path, GitWorkKind.LocalRead, async _ =>
        {
            var now = Interlocked.Increment(ref running);
            // The lock makes reading and raising peak one step across callbacks running at once;
            // without it a lower count could overwrite a higher one.
            lock (release) peak = Math.Max(peak, now);
            await release.Task;
            Interlocked.Decrement(ref running);
        }, CancellationToken.None)).ToList();

        await WaitFor(() => Volatile.Read(ref running) == 1 && scheduler.GetSnapshot() is { LocalInUse: 1, LocalQueued: 3 });
        settings.Update(s => s.Concurrency.LocalParallelism = 3);
        // With four queued and nothing released, capacity 3 must leave the fourth waiting, so in
        // use is 3 and queued is 1.
        await WaitFor(() => Volatile.Read(ref running) == 3 && scheduler.GetSnapshot() is { LocalCapacity: 3, LocalInUse: 3, LocalQueued: 1 });

        release.SetResult();
        await Task.WhenAll(work);
        Assert.Equal(3, peak);
        Assert.Equal(0, scheduler.GetSnapshot().LocalInUse);
        repos.ForEach(r => r.Dispose());
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        // Polls up to 400 times at 25 ms, about 10 s, then asserts once more so that a timeout
        // fails the test.
        for (var i = 0; i < 400 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }
}
