/*
 * Picks a writable data root from an ordered list of candidates, builds a layout of per-category
 * directories from that root and its storage.json overrides, and creates those directories.
 * Problems are gathered as warnings and errors in a diagnostics list rather than thrown. Resolve
 * is the entry point: the constructor only installs a placeholder layout under the temp directory,
 * and ResolveCore replaces it. Relocation has two steps. PlanRelocation validates a target layout
 * and lists the moves without copying anything, and ApplyRelocationAsync then copies, saves
 * storage.json in the new root, swaps Layout, updates the location.json pointer in the platform
 * default directory and raises LayoutChanged.
 */
namespace MultiGitGui.Core.Storage;

using MultiGitGui.Core.Bootstrap;

/// <summary>
/// Resolves the application's data directory and the per-category sub-directory overrides.
///
/// Resolution order (first writable wins):
/// 1. <c>--data-dir</c> command-line argument
/// 2. <c>MULTIGITGUI_DATA_DIR</c> environment variable
/// 3. A <c>portable.flag</c> file or a <c>portable.json</c> next to the executable (optionally
///    naming another root), used in portable mode
/// 4. The persisted pointer in the platform default directory (<c>location.json</c>), which is
///    how a root chosen by the user through the settings dialog is remembered
/// 5. The platform default directory
///
/// A candidate that cannot be written to is skipped with a warning rather than accepted, so a
/// read-only application directory never stops the application from starting; the system
/// temporary directory is used as the last resort.
/// </summary>
public sealed class StorageLocationService : IStoragePathProvider
{
    /// <summary>Sub-directory created inside the platform default root.</summary>
    public const string ApplicationFolderName = "MultiGitGui";

    /// <summary>
    /// Test seam: overrides the platform default root (<c>%LOCALAPPDATA%\MultiGitGui</c> on
    /// Windows, <c>~/Library/Application Support/MultiGitGui</c> on macOS,
    /// <c>$XDG_DATA_HOME/MultiGitGui</c> or <c>~/.local/share/MultiGitGui</c> elsewhere) so that
    /// diagnostics and first-run detection are deterministic inside a container.
    /// Null or empty means the real platform default.
    /// </summary>
    internal static string? PlatformDefaultRootOverride { get; set; }

    /// <summary>
    /// Resolution, cleanup, reset, relocation and pointer persistence all append to this list, and
    /// nothing removes entries, so Diagnostics accumulates over the whole lifetime of the service.
    /// </summary>
    private readonly List<StorageDiagnostic> _diagnostics = [];
    /// <summary>
    /// Each store gets a factory for a fresh instance, and callers read loaded.Value even when the
    /// outcome is Corrupt.
    /// </summary>
    private readonly JsonFileStore<StorageOverrides> _overridesStore = new(AppJsonContext.Default.StorageOverrides, () => new());
    private readonly JsonFileStore<StorageRootPointer> _pointerStore = new(AppJsonContext.Default.StorageRootPointer, () => new());
    private readonly JsonFileStore<PortableConfiguration> _portableStore = new(AppJsonContext.Default.PortableConfiguration, () => new());
    /// <summary>
    /// Backs the current Layout. LoadOverrides and a successful relocation replace it, and it is
    /// only handed out as a clone, so callers cannot change the live overrides.
    /// </summary>
    private StorageOverrides _overrides = new();

    /// <summary>
    /// Private, so instances come only from Resolve, which always runs ResolveCore before
    /// returning.
    /// </summary>
    private StorageLocationService(StorageLayout layout)
    {
        Layout = layout;
    }

    /// <summary>The resolved layout. Replaced when the user relocates the data.</summary>
    public StorageLayout Layout { get; private set; }

    /// <summary>Diagnostics gathered while resolving the location (missing drive, fallback, ...).</summary>
    public IReadOnlyList<StorageDiagnostic> Diagnostics => _diagnostics;

    /// <summary>The persisted per-category overrides at <c>&lt;DataRoot&gt;/storage.json</c>.</summary>
    public StorageOverrides CurrentOverrides => _overrides.Clone();

    /// <summary>Raised after the layout changes, e.g. after relocation.</summary>
    public event EventHandler<StorageLayout>? LayoutChanged;

    /// <summary>
    /// Resolves the layout. When no candidate is writable the system temporary
    /// directory is used and an Error diagnostic explains how to fix it.
    /// </summary>
    public static StorageLocationService Resolve(BootstrapOptions options)
    {
        // The placeholder keeps Layout non-null until ResolveCore assigns the real one, and its
        // directory is never created here.
        var service = new StorageLocationService(PlaceholderLayout());
        service.ResolveCore(options);
        return service;
    }

    private void ResolveCore(BootstrapOptions options)
    {
        // Unknown arguments only produce warnings, so startup continues.
        foreach (var unknown in options.UnknownArguments)
        {
            _diagnostics.Add(StorageDiagnostic.Warning("Unrecognised command-line argument ignored: " + unknown));
        }

        string? root = null;
        var source = StorageRootSource.PlatformDefault;
        // EnumerateCandidates is an iterator and the loop breaks on the first writable root, so
        // later candidates are never produced. For example, a writable --data-dir means
        // portable.json and location.json are not even read.
        foreach (var candidate in EnumerateCandidates(options))
        {
            var normalized = PathUtilities.Normalize(candidate.Root);
            // A candidate that normalizes to an empty string is skipped without any diagnostic.
            if (normalized.Length == 0)
            {
                continue;
            }

            var probe = AtomicFileStore.ProbeWritable(normalized);
            if (probe.IsWritable)
            {
                root = normalized;
                source = candidate.Source;
                break;
            }

            // Each unwritable candidate adds one warning. An unwritable --data-dir followed by a
            // writable platform default gives one warning and Source = PlatformDefault.
            _diagnostics.Add(StorageDiagnostic.Warning(
                $"Data directory from {DescribeSource(candidate.Source)} is not writable and was skipped: {normalized} ({probe.Error})"));
        }

        if (root is null)
        {
            // Source is reported as PlatformDefault even though the root is under the temporary
            // directory.
            root = PathUtilities.Normalize(Path.Combine(Path.GetTempPath(), ApplicationFolderName));
            source = StorageRootSource.PlatformDefault;
            _diagnostics.Add(StorageDiagnostic.Error(
                "No configured or default data directory was writable. Falling back to the system temporary directory: " + root +
                ". Set a writable location with --data-dir or MULTIGITGUI_DATA_DIR."));
            AtomicFileStore.ProbeWritable(root);
        }

        // Overrides are read from the chosen root, so each data root carries its own storage.json.
        var overrides = LoadOverrides(root);
        Layout = BuildLayout(root, source, overrides);
        // Failures to create directories become Error diagnostics, not exceptions, so resolution
        // always completes.
        EnsureDirectories(Layout);

        // Reset runs after Layout is built so the file paths it deletes point into the resolved
        // directories.
        if (options.ResetSettings)
        {
            ResetPersistedFiles();
        }
    }

    /// <summary>
    /// The yield order defines precedence: command line, environment, forced portable, portable
    /// marker, pointer, platform default.
    /// </summary>
    private IEnumerable<RootCandidate> EnumerateCandidates(BootstrapOptions options)
    {
        var argument = options.DataDirectory;
        if (!string.IsNullOrEmpty(argument))
        {
            // Only null or empty is rejected here, whereas the environment variable below also
            // rejects whitespace.
            yield return new RootCandidate(argument!, StorageRootSource.CommandLine);
        }

        var environment = Environment.GetEnvironmentVariable("MULTIGITGUI_DATA_DIR");
        if (!string.IsNullOrWhiteSpace(environment))
        {
            yield return new RootCandidate(environment!, StorageRootSource.Environment);
        }

        // When the executable directory cannot be determined, both portable candidates are
        // skipped.
        var executableDirectory = GetExecutableDirectory();
        if (options.ForcePortable && executableDirectory is not null)
        {
            // Forced portable mode uses <exe>/data and comes ahead of anything a marker file
            // names.
            yield return new RootCandidate(Path.Combine(executableDirectory, "data"), StorageRootSource.Portable);
        }

        if (executableDirectory is not null && TryReadPortableMarker(executableDirectory, out var portableRoot))
        {
            yield return new RootCandidate(portableRoot!, StorageRootSource.Portable);
        }

        var platformDefault = GetPlatformDefaultRoot();
        // The pointer is always looked up in the platform default root, even when it points
        // elsewhere.
        if (TryReadPointer(platformDefault, out var pointedRoot))
        {
            yield return new RootCandidate(pointedRoot!, StorageRootSource.Pointer);
        }

        // Always yielded last, so the loop in ResolveCore has at least one candidate.
        yield return new RootCandidate(platformDefault, StorageRootSource.PlatformDefault);
    }

    /// <summary>
    /// When both files exist, portable.json wins over portable.flag. Either file makes the install
    /// portable.
    /// </summary>
    private bool TryReadPortableMarker(string executableDirectory, out string? root)
    {
        root = null;
        var marker = Path.Combine(executableDirectory, "portable.flag");
        var config = Path.Combine(executableDirectory, "portable.json");

        if (File.Exists(config))
        {
            // Backups of a damaged portable.json go to <exe>/backups.
            var loaded = _portableStore.Load(config, Path.Combine(executableDirectory, "backups"));
            if (loaded.Outcome == JsonLoadOutcome.Corrupt)
            {
                // A corrupt file still counts as a portable marker, and the method continues with
                // whatever Value holds.
                _diagnostics.Add(StorageDiagnostic.Warning("portable.json could not be parsed: " + loaded.Detail));
            }

            var configured = loaded.Value.DataRoot;
            // A relative DataRoot is resolved against the executable directory. With the exe in
            // /opt/app/bin, "../shared" gives /opt/app/shared. A blank value means <exe>/data.
            root = string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(executableDirectory, "data")
                : Path.GetFullPath(PathUtilities.ExpandHome(configured), executableDirectory);
            return true;
        }

        if (File.Exists(marker))
        {
            root = Path.Combine(executableDirectory, "data");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true only when location.json exists, parses, names a non-blank root and that root
    /// differs from the platform default.
    /// </summary>
    private bool TryReadPointer(string platformDefaultRoot, out string? root)
    {
        root = null;
        var pointerFile = GetPointerFilePath(platformDefaultRoot);
        if (!File.Exists(pointerFile))
        {
            return false;
        }

        var loaded = _pointerStore.Load(pointerFile, Path.Combine(platformDefaultRoot, "backups"));
        if (loaded.Outcome == JsonLoadOutcome.Corrupt)
        {
            _diagnostics.Add(StorageDiagnostic.Warning("The stored data-directory pointer could not be parsed: " + loaded.Detail));
            // Unlike portable.json, a corrupt pointer is ignored entirely and resolution falls
            // through to the platform default.
            return false;
        }

        if (string.IsNullOrWhiteSpace(loaded.Value.DataRoot))
        {
            return false;
        }

        root = loaded.Value.DataRoot;
        // A pointer to the platform default directory itself adds nothing.
        return !PathUtilities.AreSame(root!, platformDefaultRoot);
    }

    /// <summary>
    /// Backups go to the root's default Backups subdirectory, because any Backups override lives
    /// inside the very file being loaded.
    /// </summary>
    private StorageOverrides LoadOverrides(string root)
    {
        var path = Path.Combine(root, "storage.json");
        var loaded = _overridesStore.Load(path, Path.Combine(root, StorageLayout.DefaultSubdirectory(StorageCategory.Backups)));
        if (loaded.Outcome == JsonLoadOutcome.Corrupt)
        {
            _diagnostics.Add(StorageDiagnostic.Warning("storage.json could not be parsed and was moved aside; default sub-directories are in use. " + loaded.Detail));
        }

        // Stored on the field as well, so CurrentOverrides matches the layout built from it.
        _overrides = loaded.Value;
        return _overrides;
    }

    /// <summary>
    /// A blank override gives root plus the default subdirectory. A relative override is resolved
    /// against root: "../logs" with root /data/mgg gives /data/logs. An absolute override is kept
    /// as given.
    /// </summary>
    private static StorageLayout BuildLayout(string root, StorageRootSource source, StorageOverrides overrides)
    {
        string Resolve(StorageCategory category)
        {
            var configured = overrides.Get(category);
            if (string.IsNullOrWhiteSpace(configured))
            {
                return Path.Combine(root, StorageLayout.DefaultSubdirectory(category));
            }

            return PathUtilities.Normalize(Path.GetFullPath(PathUtilities.ExpandHome(configured!), root));
        }

        return new StorageLayout
        {
            DataRoot = root,
            Source = source,
            SettingsDirectory = Resolve(StorageCategory.Settings),
            WorkspaceDirectory = Resolve(StorageCategory.Workspace),
            LogDirectory = Resolve(StorageCategory.Logs),
            CacheDirectory = Resolve(StorageCategory.Cache),
            BackupDirectory = Resolve(StorageCategory.Backups),
            TempDirectory = Resolve(StorageCategory.Temp)
        };
    }

    private void EnsureDirectories(StorageLayout layout)
    {
        // Distinct skips duplicates when overrides point several categories at the same directory.
        foreach (var directory in layout.AllDirectories().Distinct(PathUtilities.PathComparer))
        {
            try
            {
                // Each creation is attempted independently, so one failure does not stop the
                // others.
                Directory.CreateDirectory(directory);
            }
            catch (Exception ex)
            {
                _diagnostics.Add(StorageDiagnostic.Error("Cannot create " + directory + ": " + ex.Message));
            }
        }
    }

    /// <inheritdoc />
    public string EnsureDirectory(StorageCategory category)
    {
        // Unlike EnsureDirectories, exceptions from creating the directory reach the caller.
        var directory = Layout.Directory(category);
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <inheritdoc />
    public string GetTempFilePath(string prefix, string extension)
    {
        var folder = EnsureDirectory(StorageCategory.Temp);
        // With prefix "diff" and extension "txt", the name is "diff-" followed by 32 hex digits
        // and ".txt", so names do not collide.
        var normalizedExtension = extension.StartsWith('.') ? extension : "." + extension;
        return Path.Combine(folder, $"{prefix}-{Guid.NewGuid():n}{normalizedExtension}");
    }

    /// <inheritdoc />
    public void CleanTemporaryFiles(TimeSpan olderThan)
    {
        try
        {
            var directory = new DirectoryInfo(Layout.TempDirectory);
            if (!directory.Exists)
            {
                return;
            }

            // With olderThan of one day, files last written more than 24 hours ago are deleted.
            // Subdirectories themselves are left in place.
            var threshold = DateTime.UtcNow - olderThan;
            foreach (var file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                if (file.LastWriteTimeUtc < threshold)
                {
                    AtomicFileStore.TryDelete(file.FullName);
                }
            }
        }
        catch (Exception ex)
        {
            // An error during enumeration ends the cleanup early and is reported as a warning.
            _diagnostics.Add(StorageDiagnostic.Warning("Could not clean the temporary directory: " + ex.Message));
        }
    }

    /// <summary>
    /// Requested with ResetSettings: each persisted file is backed up and then deleted, and
    /// defaults apply on the next load.
    /// </summary>
    private void ResetPersistedFiles()
    {
        string[] files =
        [
            Layout.SettingsFile,
            Layout.WorkspaceFile,
            Layout.DiffToolWindowFile
        ];
        foreach (var file in files)
        {
            // Keep a copy in backups before removing the live file, so the reset is recoverable.
            AtomicFileStore.CreateBackup(file, Layout.BackupDirectory, 10);
            AtomicFileStore.TryDelete(file);
        }

        _diagnostics.Add(StorageDiagnostic.Info("Settings and workspace were reset on request; the previous files were copied to the backup directory."));
    }

    /// <summary>
    /// Builds a plan for moving the data to <paramref name="newRoot"/> / <paramref name="newOverrides"/>
    /// without applying it. Only the categories whose directory really changes are copied.
    /// </summary>
    public StorageRelocationPlan PlanRelocation(string? newRoot, StorageOverrides newOverrides)
    {
        var problems = new List<string>();
        // A blank newRoot keeps the current root, so only the overrides change.
        var root = string.IsNullOrWhiteSpace(newRoot) ? Layout.DataRoot : PathUtilities.Normalize(newRoot!);

        if (root.Length == 0)
        {
            problems.Add("The data directory cannot be empty.");
            // Returns the current layout as both source and target with no moves, so applying it
            // does nothing.
            return new StorageRelocationPlan(Layout, Layout, problems, []);
        }

        // The target keeps the current Source even when the root changes.
        var target = BuildLayout(root, Layout.Source, newOverrides);

        foreach (var directory in target.AllDirectories().Distinct(PathUtilities.PathComparer))
        {
            // Every distinct target directory is probed, including those that do not move.
            var probe = AtomicFileStore.ProbeWritable(directory);
            if (!probe.IsWritable)
            {
                problems.Add(directory + " is not writable: " + probe.Error);
            }
        }

        var categories = Enum.GetValues<StorageCategory>();
        // Each ordered pair of distinct categories is checked. Two categories sharing the exact
        // same directory are allowed; only strict nesting is reported.
        foreach (var a in categories)
        {
            foreach (var b in categories)
            {
                if (a != b && PathUtilities.IsInside(target.Directory(a), target.Directory(b)) && !PathUtilities.AreSame(target.Directory(a), target.Directory(b)))
                {
                    problems.Add($"The {b} directory cannot be nested inside the {a} directory.");
                }
            }
        }

        var moves = new List<StorageMove>();
        // Only categories whose directory actually changes become moves.
        foreach (var category in categories)
        {
            var from = Layout.Directory(category);
            var to = target.Directory(category);
            if (PathUtilities.AreSame(from, to))
            {
                continue;
            }

            // A source directory that does not exist yields no move. Its target is created later
            // by EnsureDirectories in ApplyRelocationAsync.
            if (Directory.Exists(from))
            {
                // The size is measured at planning time and is 0 when measuring fails.
                moves.Add(new StorageMove(category, from, to, MeasureDirectory(from)));
            }
        }

        // Moves are listed even when there are problems; ApplyRelocationAsync refuses such a plan.
        return new StorageRelocationPlan(Layout, target, problems, moves);
    }

    /// <summary>
    /// Copies the data to the plan's target, persists the new layout, switches this service and
    /// raises <see cref="LayoutChanged"/>. The old directories are deleted only after every copy
    /// succeeded and only when <paramref name="deleteSourceAfterCopy"/> is true; a failure before
    /// the switch removes what was copied, so the old data stays intact and authoritative.
    /// </summary>
    public async Task<StorageRelocationResult> ApplyRelocationAsync(
        StorageRelocationPlan plan,
        bool deleteSourceAfterCopy,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Any problem in the plan stops everything before the disk is touched.
        if (plan.Problems.Count > 0)
        {
            return new StorageRelocationResult(false, plan.Problems, []);
        }

        // Targets that are fully copied but not yet live, which are the ones a rollback deletes.
        List<string> copiedRoots = [];
        List<string> errors = [];
        try
        {
            foreach (var move in plan.Moves)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"Copying {move.Category}: {move.From} -> {move.To}");
                // Copies on the thread pool. The token is checked before each file and each
                // subdirectory, so cancellation stops inside a move.
                await Task.Run(() => CopyDirectory(move.From, move.To, cancellationToken), cancellationToken);
                // A target is recorded only after its copy has returned.
                copiedRoots.Add(move.To);
            }

            // After all copies, each target is checked to exist. Any missing one rolls back every
            // copy and leaves Layout unchanged.
            foreach (var move in plan.Moves)
            {
                if (!Directory.Exists(move.To))
                {
                    errors.Add($"Copy of {move.Category} did not produce {move.To}.");
                }
            }

            if (errors.Count > 0)
            {
                RollbackCopies(copiedRoots, plan);
                return new StorageRelocationResult(false, errors, []);
            }

            // Overrides are recomputed from the target layout rather than taken from the plan's
            // input.
            var newOverrides = DeriveOverrides(plan.Target);
            // Persist the overrides into the new root before anything refers to them.
            _overridesStore.Save(Path.Combine(plan.Target.DataRoot, "storage.json"), newOverrides, plan.Target.BackupDirectory, 5);
            _overrides = newOverrides;
            Layout = plan.Target;
            // From here on the new directories hold the live data and must never be rolled back.
            copiedRoots.Clear();
            EnsureDirectories(Layout);
            // The result of PersistPointer is ignored. When it fails, the relocation still
            // succeeds, and the Diagnostics list records how to point the next start at the new
            // root.
            PersistPointer(Layout.DataRoot);

            var removedSources = new List<string>();
            // Only runs after the switch, so the old directories are never deleted before the new
            // ones are live.
            if (deleteSourceAfterCopy)
            {
                foreach (var move in plan.Moves)
                {
                    progress?.Report($"Removing old {move.Category} directory: {move.From}");
                    if (TryDeleteDirectory(move.From, out var error))
                    {
                        removedSources.Add(move.From);
                    }
                    else
                    {
                        // A failed removal does not fail the relocation. The result is still a
                        // success, with the leftover paths listed.
                        errors.Add($"Copied {move.Category} but could not remove {move.From}: {error}");
                    }
                }
            }

            LayoutChanged?.Invoke(this, Layout);
            return new StorageRelocationResult(true, errors, removedSources);
        }
        catch (OperationCanceledException)
        {
            // After copiedRoots has been cleared, this rollback and the one below delete nothing.
            RollbackCopies(copiedRoots, plan);
            return new StorageRelocationResult(false, ["The relocation was cancelled and partial copies were removed."], []);
        }
        catch (Exception ex)
        {
            RollbackCopies(copiedRoots, plan);
            return new StorageRelocationResult(false, ["The relocation failed and was rolled back: " + ex.Message], []);
        }
    }

    /// <summary>
    /// A category at its default subdirectory under the new root gets null, and any other gets its
    /// absolute path. So storage.json records only real deviations, and a layout whose root moves
    /// carries its default-placed categories with it.
    /// </summary>
    private static StorageOverrides DeriveOverrides(StorageLayout layout)
    {
        var overrides = new StorageOverrides();
        foreach (var category in Enum.GetValues<StorageCategory>())
        {
            var directory = layout.Directory(category);
            var defaultDirectory = Path.Combine(layout.DataRoot, StorageLayout.DefaultSubdirectory(category));
            overrides.Set(category, PathUtilities.AreSame(directory, defaultDirectory) ? null : directory);
        }

        return overrides;
    }

    /// <summary>
    /// Records where the live data now resides. When the new root equals the platform default the
    /// pointer file is no longer needed and is removed.
    /// </summary>
    public bool PersistPointer(string root)
    {
        // The pointer always lives in the platform default root, so it is found on the next start
        // wherever the data now is.
        var platformDefault = GetPlatformDefaultRoot();
        try
        {
            if (PathUtilities.AreSame(root, platformDefault))
            {
                AtomicFileStore.TryDelete(GetPointerFilePath(platformDefault));
                return true;
            }

            // Created even when the data lives elsewhere, because location.json must be written
            // here.
            Directory.CreateDirectory(platformDefault);
            _pointerStore.Save(
                GetPointerFilePath(platformDefault),
                new StorageRootPointer { DataRoot = root, UpdatedAt = DateTimeOffset.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture) },
                platformDefault,
                3);
            return true;
        }
        catch (Exception ex)
        {
            // The advice names both ways of overriding the root, so the user can still reach the
            // moved data.
            _diagnostics.Add(StorageDiagnostic.Warning($"The data directory was changed but could not be remembered in {platformDefault} ({ex.Message}). " +
                                                       $"Start the application with --data-dir \"{root}\" or set MULTIGITGUI_DATA_DIR."));
            return false;
        }
    }

    /// <summary>Removes anything the failed copy created, but never the original source.</summary>
    private static void RollbackCopies(IEnumerable<string> copiedRoots, StorageRelocationPlan plan)
    {
        // A target that is also the source of some move is skipped. This avoids deleting original
        // data when one move copies into another's source.
        foreach (var directory in copiedRoots)
        {
            var isSource = plan.Moves.Any(m => PathUtilities.AreSame(m.From, directory));
            if (!isSource)
            {
                TryDeleteDirectory(directory, out _);
            }
        }
    }

    /// <summary>
    /// Copies recursively, files first and then subdirectories, overwriting files of the same name.
    /// Files already at the target that are not in the source stay.
    /// </summary>
    private static void CopyDirectory(string from, string to, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(to);
        var source = new DirectoryInfo(from);
        foreach (var file in source.EnumerateFiles())
        {
            cancellationToken.ThrowIfCancellationRequested();
            file.CopyTo(Path.Combine(to, file.Name), overwrite: true);
        }

        foreach (var subDirectory in source.EnumerateDirectories())
        {
            cancellationToken.ThrowIfCancellationRequested();
            CopyDirectory(subDirectory.FullName, Path.Combine(to, subDirectory.Name), cancellationToken);
        }
    }

    /// <summary>
    /// A directory that does not exist counts as success, so a repeated delete does not report an
    /// error.
    /// </summary>
    private static bool TryDeleteDirectory(string path, out string? error)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }

            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Any error, such as an unreadable subdirectory, makes the whole measurement 0, which is why
    /// the size is only approximate.
    /// </summary>
    private static long MeasureDirectory(string path)
    {
        try
        {
            return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>The platform default root directory for the current user.</summary>
    public static string GetPlatformDefaultRoot()
    {
        // Only the test override is passed through Normalize. The real platform paths are returned
        // as combined.
        var configured = PlatformDefaultRootOverride;
        if (!string.IsNullOrEmpty(configured))
        {
            return PathUtilities.Normalize(PlatformDefaultRootOverride!);
        }

        if (OperatingSystem.IsWindows())
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(local))
            {
                return Path.Combine(local, ApplicationFolderName);
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                return Path.Combine(home, "Library", "Application Support", ApplicationFolderName);
            }
        }
        else
        {
            // A non-blank XDG_DATA_HOME comes before the home-based default on non-Windows,
            // non-macOS systems.
            var xdgData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (!string.IsNullOrWhiteSpace(xdgData))
            {
                return Path.Combine(xdgData!, ApplicationFolderName);
            }

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                return Path.Combine(home, ".local", "share", ApplicationFolderName);
            }
        }

        // Reached when the lookup for the platform returns empty, for example when there is no
        // user profile.
        return Path.Combine(Path.GetTempPath(), ApplicationFolderName);
    }

    private static string GetPointerFilePath(string platformDefaultRoot) =>
        Path.Combine(platformDefaultRoot, "location.json");

    /// <summary>
    /// True when no other source is configured, no portable marker or remembered location exists
    /// and no settings file exists in the platform default directory yet. This is decided from the
    /// environment alone, before resolution creates any data.
    /// </summary>
    public static bool IsFirstRun(BootstrapOptions options)
    {
        // This mirrors the candidate checks of EnumerateCandidates but reads no file contents. For
        // example, a corrupt location.json still means this is not a first run.
        if (!string.IsNullOrEmpty(options.DataDirectory) ||
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("MULTIGITGUI_DATA_DIR")) ||
            options.ForcePortable)
        {
            return false;
        }

        var executableDirectory = GetExecutableDirectory();
        if (executableDirectory is not null &&
            (File.Exists(Path.Combine(executableDirectory, "portable.flag")) ||
             File.Exists(Path.Combine(executableDirectory, "portable.json"))))
        {
            return false;
        }

        var platformDefault = GetPlatformDefaultRoot();
        if (File.Exists(GetPointerFilePath(platformDefault)))
        {
            return false;
        }

        // Only the default settings path under the platform default root is checked. Any Settings
        // override in storage.json is not consulted.
        var settingsFile = Path.Combine(
            platformDefault,
            StorageLayout.DefaultSubdirectory(StorageCategory.Settings),
            "settings.json");
        return !File.Exists(settingsFile);
    }

    /// <summary>Writes <c>portable.json</c> next to the executable, pointing at <paramref name="root"/>.</summary>
    public static bool TryWritePortableMarker(string root, out string? error)
    {
        // Without an executable directory, no file is written and the error text explains why.
        var executableDirectory = GetExecutableDirectory();
        if (executableDirectory is null)
        {
            error = "The application directory could not be determined.";
            return false;
        }

        try
        {
            var store = new JsonFileStore<PortableConfiguration>(AppJsonContext.Default.PortableConfiguration, () => new PortableConfiguration());
            // The root is saved exactly as given. TryReadPortableMarker later resolves a relative
            // value against the executable directory.
            store.Save(Path.Combine(executableDirectory, "portable.json"), new PortableConfiguration { DataRoot = root }, executableDirectory, 0);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Directory containing the running executable. Uses <see cref="Environment.ProcessPath"/> and
    /// falls back to <see cref="AppContext.BaseDirectory"/>.
    /// </summary>
    public static string? GetExecutableDirectory()
    {
        try
        {
            // ProcessPath is preferred. AppContext.BaseDirectory is used only when it is null or
            // empty, with its trailing separator trimmed.
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath))
            {
                return Path.GetDirectoryName(Path.GetFullPath(processPath!))!;
            }

            return AppContext.BaseDirectory.Length > 0 ? PathUtilities.TrimTrailingSeparator(AppContext.BaseDirectory) : null;
        }
        catch (Exception)
        {
            // Any failure yields null, which turns off every portable lookup.
            return null;
        }
    }

    /// <summary>
    /// The default arm covers PlatformDefault and any other value.
    /// </summary>
    private static string DescribeSource(StorageRootSource source) => source switch
    {
        StorageRootSource.CommandLine => "--data-dir",
        StorageRootSource.Environment => "MULTIGITGUI_DATA_DIR",
        StorageRootSource.Portable => "the portable marker next to the executable",
        StorageRootSource.Pointer => "the remembered location",
        _ => "the platform default location",
    };

    private static StorageLayout PlaceholderLayout()
    {
        // One shared directory for every category, under a temp subfolder separate from the real
        // temp fallback root.
        var temp = Path.Combine(Path.GetTempPath(), ApplicationFolderName, "unresolved");
        return new StorageLayout
        {
            DataRoot = temp,
            Source = StorageRootSource.PlatformDefault,
            SettingsDirectory = temp,
            WorkspaceDirectory = temp,
            LogDirectory = temp,
            CacheDirectory = temp,
            BackupDirectory = temp,
            TempDirectory = temp
        };
    }

    /// <summary>One place where the data directory may be configured, in resolution order.</summary>
    private sealed record RootCandidate(string Root, StorageRootSource Source);
}

/// <summary>
/// One category whose directory changes in a relocation plan.
/// </summary>
public sealed record StorageMove(StorageCategory Category, string From, string To, long ApproximateBytes);
