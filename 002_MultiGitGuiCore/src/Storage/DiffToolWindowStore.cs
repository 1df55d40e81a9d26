/*
 * Keeps the Diff Tool window options in memory as Current, loading them once in the constructor
 * and writing changes through a JsonFileStore with rotating backups. Load turns a corrupt or
 * unreadable file into defaults plus a message in LoadMessages. Save normalizes the options,
 * stamps schema version 1 and writes them before they replace Current. Update builds on a clone of
 * Current and goes through Save.
 */
using System.Threading;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Storage;

/// <summary>
/// Persists Diff Tool window placement (<c>difftool.window.json</c>) and
/// produces deterministic defaults without requiring the UI toolkit.
/// </summary>
public sealed class DiffToolWindowStore : IDiffToolWindowStore
{
    /// <summary>
    /// Passed to CreateBackup, which prunes by name so the three newest timestamped backups remain.
    /// </summary>
    private const int RetainedBackups = 3;

    private readonly IStoragePathProvider _paths;
    private readonly JsonFileStore<DiffToolWindowOptions> _store = new(
        AppJsonContext.Default.DiffToolWindowOptions,
        () => new DiffToolWindowOptions());
    private readonly List<string> _loadMessages = [];
    /// <summary>
    /// Guards reads of Current in GetPlacement and the write-then-assign in Save.
    /// </summary>
    private readonly Lock _gate = new();

    public DiffToolWindowStore(IStoragePathProvider paths)
    {
        _paths = paths;
        Current = Load();
    }

    public DiffToolWindowOptions Current { get; private set; }

    public IReadOnlyList<string> LoadMessages => _loadMessages;

    public DiffToolWindowPlacement GetPlacement(string kind)
    {
        using (_gate.EnterScope())
        {
            return Current.Resolve(kind).Clone();
        }
    }

    public void Save(DiffToolWindowOptions settings)
    {
        // Normalization and the schema stamp run before the lock, on the caller's object, which
        // itself becomes Current.
        DiffToolWindowPlacementRules.Normalize(settings);
        settings.SchemaVersion = 1;
        using (_gate.EnterScope())
        {
            _store.Save(_paths.Layout.DiffToolWindowFile, settings, _paths.Layout.BackupDirectory, RetainedBackups);
            // Assigned only after the write returns; if writing throws, Current keeps the earlier
            // options.
            Current = settings;
        }
    }

    /// <summary>Applies a single window's placement without clobbering others.</summary>
    public void Update(Action<DiffToolWindowOptions> mutate)
    {
        // mutate works on Current.Clone() rather than Current, so the change is normalized and
        // written by Save before it replaces Current.
        var snapshot = Current.Clone();
        mutate(snapshot);
        Save(snapshot);
    }

    private DiffToolWindowOptions Load()
    {
        var result = _store.Load(_paths.Layout.DiffToolWindowFile, _paths.Layout.BackupDirectory);
        switch (result.Outcome)
        {
            // JsonFileStore has already moved the file to the backup directory; QuarantinedPath is
            // null if that move failed. A Missing outcome adds no message.
            case JsonLoadOutcome.Corrupt:
                _loadMessages.Add(
                    "difftool.window.json could not be read and was moved to " + result.QuarantinedPath + ". " +
                    "Window placement defaults are in use. (" + result.Detail + ")");
                break;
            case JsonLoadOutcome.Unreadable:
                _loadMessages.Add("difftool.window.json could not be opened; window placement defaults are in use. (" + result.Detail + ")");
                break;
        }

        var loaded = result.Value;
        // On any outcome other than Loaded, Value comes from the default factory and is normalized
        // the same way.
        DiffToolWindowPlacementRules.Normalize(loaded);
        return loaded;
    }
}
