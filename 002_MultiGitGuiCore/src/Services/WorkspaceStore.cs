using MultiGitGui.Core.Models;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Core.Services;

/// <summary>
/// Owns workspace state and persistence. Reads go through <see cref="Current"/>; writes go
/// through <see cref="Update"/>, which mutates and saves under a gate so two writers can
/// never interleave into a lost update.
/// </summary>
public sealed class WorkspaceStore : IWorkspaceStore, IDisposable, IAsyncDisposable
{
    private readonly IStoragePathProvider _paths;
    private readonly ISettingsStore _settings;
    private readonly JsonFileStore<Workspace> _store = new(
        AppJsonContext.Default.Workspace,
        static () => new Workspace());

    private readonly List<string> _loadMessages = [];

    // One gate serializes the read-mutate-replace-save critical section, so two
    // writers cannot interleave into a lost update.
    private readonly Lock _gate = new();

    // Signalled by DisposeAsync/Dispose so a pending debounced save is cancelled
    // rather than firing after storage is released.
    private readonly CancellationTokenSource _shutdown = new();

    // Debounced writes (SaveSoon): mutate in memory immediately, persist once after a
    // quiet period, so a burst of small changes is one file write rather than several.
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(750);
    private Task? _pendingSave;
    private bool _dirty;

    public WorkspaceStore(IStoragePathProvider paths, ISettingsStore settings)
    {
        _paths = paths;
        _settings = settings;
        Current = Load();
    }

    public Workspace Current { get; private set; }

    public IReadOnlyList<string> LoadMessages => _loadMessages;

    private Workspace Load()
    {
        // Missing, corrupt or unreadable files still yield a Workspace value; only the outcome
        // tells them apart.
        var result = _store.Load(_paths.Layout.WorkspaceFile, _paths.Layout.BackupDirectory);

        switch (result.Outcome)
        {
            case JsonLoadOutcome.Corrupt:
                _loadMessages.Add(
                    $"workspace.json could not be read and was moved to {result.QuarantinedPath}. " +
                    $"Starting with an empty workspace. ({result.Detail})");
                break;
            case JsonLoadOutcome.Unreadable:
                _loadMessages.Add($"workspace.json could not be opened; starting empty. ({result.Detail})");
                break;
        }

        var workspace = result.Value;
        // Detected before the version is overwritten below; after that the newer number is lost.
        if (workspace.SchemaVersion > 5)
        {
            _loadMessages.Add(
                $"workspace.json was written by a newer version (schema {workspace.SchemaVersion}); " +
                "unknown fields may be dropped when it is saved again.");
        }

        // Forced before Sanitize so the file is always written back as schema 5.
        workspace.SchemaVersion = 5;
        Sanitize(workspace);
        return workspace;
    }

    /// <summary>Normalizes loaded state so the rest of the app can rely on its invariants.</summary>
    private static void Sanitize(Workspace workspace)
    {
        var seenProjectIds = new HashSet<string>(StringComparer.Ordinal);
        SanitizeProjects(workspace.Projects, seenProjectIds);

        if (workspace.LastSelectedProjectId is not null &&
            workspace.FindProject(workspace.LastSelectedProjectId) is null)
        {
            workspace.LastSelectedProjectId = null;
        }

        // Older files are brought up to the current schema.
        if (workspace.SchemaVersion < 5)
        {
            workspace.SchemaVersion = 5;
        }
    }

    private static void SanitizeProjects(List<Project> projects, HashSet<string> seenProjectIds)
    {
        foreach (var project in projects)
        {
            // A repeated or empty id would make "the active project changed" or "which
            // repositories are registered here" unanswerable by identity. Reassigned rather
            // than dropped, so a damaged file still loads.
            if (string.IsNullOrWhiteSpace(project.Id) || !seenProjectIds.Add(project.Id))
            {
                project.Id = IdGenerator.New();
                seenProjectIds.Add(project.Id);
            }

            if (string.IsNullOrWhiteSpace(project.Name))
            {
                project.Name = "Project";
            }

            if (string.IsNullOrWhiteSpace(project.DefaultRemote))
            {
                project.DefaultRemote = "origin";
            }

            if (string.IsNullOrWhiteSpace(project.ReviewRefTemplate))
            {
                project.ReviewRefTemplate = "refs/for/{branch}";
            }

            // The same repository registered twice would be enumerated (and mutated) twice.
            var seenPaths = new HashSet<string>(PathUtilities.PathComparer);
            var seenRepositoryIds = new HashSet<string>(StringComparer.Ordinal);
            var keptRepositories = new List<RepositoryEntry>(project.Repositories.Count);
            foreach (var repository in project.Repositories)
            {
                if (string.IsNullOrWhiteSpace(repository.Path))
                {
                    continue;
                }

                // Normalized before the duplicate check, so two spellings of one path collapse to
                // the first entry.
                repository.Path = PathUtilities.Normalize(repository.Path);
                // A duplicate path is dropped entirely, unlike a repeated id, which is reassigned.
                if (!seenPaths.Add(repository.Path))
                {
                    continue;
                }

                // A repository without an identity gets one, and a repeated id is
                // reassigned rather than trusted.
                if (string.IsNullOrWhiteSpace(repository.Id) || !seenRepositoryIds.Add(repository.Id))
                {
                    repository.Id = IdGenerator.New();
                    seenRepositoryIds.Add(repository.Id);
                }

                keptRepositories.Add(repository);
            }

            // Empty-path and duplicate entries disappear from the workspace here and on the next
            // save.
            project.Repositories = keptRepositories;
        }

      }

    public void Save()
    {
        lock (_gate)
        {
            Current.SchemaVersion = 5;
            _store.Save(
                _paths.Layout.WorkspaceFile,
                Current,
                _paths.Layout.BackupDirectory,
                _settings.Current.Log.RetainedFileCount);
            // Cleared only after the write; if it throws, the state stays dirty for the next save.
            _dirty = false;
        }
    }

    /// <summary>Marks state dirty and persists after a quiet period (coalescing repeats).</summary>
    public void SaveSoon()
    {
        lock (_gate)
        {
            _dirty = true;
            // A delay already in flight will see the dirty flag, so no second task is started.
            if (_pendingSave is { IsCompleted: false })
            {
                return;
            }

            _pendingSave = Task.Run(FlushAfterDelayAsync);
        }
    }

    private async Task FlushAfterDelayAsync()
    {
        try
        {
            // The delay is not restarted by later calls, so a save happens at most 750 ms after
            // the first change in a burst.
            await Task.Delay(SaveDelay, _shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Shut down before the delay elapsed: DisposeAsync/Dispose flushes whatever
            // is still dirty, so the queued change is not lost.
            return;
        }

        try
        {
            bool dirty;
            // Only the flag is read under the gate; Save takes the gate again itself.
            lock (_gate)
            {
                dirty = _dirty;
            }

            if (dirty)
            {
                Save();
            }
        }
        catch
        {
            // Background flush: never surface it as an unhandled task exception.
        }
    }

    public void Update(Action<Workspace> mutate)
    {
        lock (_gate)
        {
            // The mutation runs under the gate, so it must not call back into this store's locking
            // methods from another thread.
            mutate(Current);
            Sanitize(Current);
            _dirty = true;
        }

        // Save runs outside the first lock, so another writer can slip in between; Save then
        // writes whatever is current.
        Save();
    }

    /// <summary>
    /// Mutates now, persists at the next quiet period rather than immediately.
    /// </summary>
    public void UpdateSoon(Action<Workspace> mutate)
    {
        lock (_gate)
        {
            mutate(Current);
            Sanitize(Current);
            _dirty = true;
        }

        SaveSoon();
    }

    /// <summary>
    /// Replaces the workspace wholesale.
    /// </summary>
    public void Replace(Workspace workspace)
    {
        // Sanitized before publishing so readers of Current never see the unnormalized workspace.
        Sanitize(workspace);
        lock (_gate)
        {
            Current = workspace;
        }

        Save();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels the pending delay so the awaited save task ends quickly instead of waiting out
        // the delay.
        await _shutdown.CancelAsync().ConfigureAwait(false);
        try
        {
            if (_pendingSave is not null)
            {
                await _pendingSave.ConfigureAwait(false);
            }
        }
        catch
        {
            // Never let a faulted background flush propagate from disposal.
        }

        FlushAndRelease();
    }

    public void Dispose()
    {
        try
        {
            // Dispose does not wait for a pending save task, which can then call Save concurrently
            // with the final flush; the gate keeps the two writes apart.
            _shutdown.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A prior Dispose already released the token source.
        }

        FlushAndRelease();
    }

    /// <summary>
    /// Last-chance write before releasing the CancellationTokenSource, so dirty
    /// state from a debounced save that was cancelled mid-delay is not lost.
    /// </summary>
    private void FlushAndRelease()
    {
        bool dirty;
        lock (_gate)
        {
            dirty = _dirty;
        }

        if (dirty)
        {
            try
            {
                Save();
            }
            catch
            {
                // Best-effort final flush at shutdown.
            }
        }

        // Calling this twice disposes the token source twice, which CancellationTokenSource
        // allows.
        _shutdown.Dispose();
    }
}
