namespace MultiGitGui.Core.Storage
{
    /// <summary>
    /// User overrides for individual storage categories. Each non-null entry REPLACES the
    /// DataRoot-derived default for that one category only -- the other five still resolve
    /// normally. This lets power users (or setups without a writable AppData) point
    /// e.g. just Cache at large-throughput storage without uprooting settings/logs.
    ///
    /// Persisted at &lt;DataRoot&gt;/storage.json. Lives outside the StorageLayout itself
    /// because the overrides need to be readable BEFORE we have a layout yet.
    /// </summary>
    public sealed class StorageOverrides
    {
        /// <summary>
        /// Bump this only when the stored shape changes; loaders can compare it against
        /// SchemaVersion to detect older files.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// New instances start at the current version, so a freshly created overrides object always
        /// saves as the latest schema.
        /// </summary>
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>Null = use the DataRoot-derived default. Otherwise an absolute path.</summary>
        public string? SettingsDirectory { get; set; }

        /// <summary>
        /// The same rule applies to every property below: null keeps the default, otherwise an
        /// absolute path.
        /// </summary>
        public string? WorkspaceDirectory { get; set; }

        public string? LogDirectory { get; set; }

        public string? CacheDirectory { get; set; }

        public string? BackupDirectory { get; set; }

        /// <summary>
        /// Temp can be overridden on its own; the other five categories keep resolving from
        /// DataRoot.
        /// </summary>
        public string? TempDirectory { get; set; }

        /// <summary>Get the override for one category, or null if it's not overridden.</summary>
        public string? Get(StorageCategory category) => category switch
        {
            StorageCategory.Settings => SettingsDirectory,
            StorageCategory.Workspace => WorkspaceDirectory,
            StorageCategory.Logs => LogDirectory,
            StorageCategory.Cache => CacheDirectory,
            StorageCategory.Backups => BackupDirectory,
            StorageCategory.Temp => TempDirectory,
            _ => null,
        };

        /// <summary>Set or clear (null) the override for one category in place.</summary>
        public void Set(StorageCategory category, string? value)
        {
            // Empty or whitespace input clears the override instead of storing a blank path, so ""
            // and "  " both count as not overridden and HasAny stays false.
            string? normalized = string.IsNullOrWhiteSpace(value) ? null : value;
            switch (category)
            {
                case StorageCategory.Settings: SettingsDirectory = normalized; break;
                case StorageCategory.Workspace: WorkspaceDirectory = normalized; break;
                case StorageCategory.Logs: LogDirectory = normalized; break;
                case StorageCategory.Cache: CacheDirectory = normalized; break;
                case StorageCategory.Backups: BackupDirectory = normalized; break;
                case StorageCategory.Temp: TempDirectory = normalized; break;
                // Unlike Get, which returns null for an unknown category, Set throws, so a bad
                // category is never silently dropped on write.
                default: throw new System.ArgumentOutOfRangeException(nameof(category));
            }
        }

        /// <summary>Deep copy -- callers can mutate the clone without affecting the live store.</summary>
        public StorageOverrides Clone() => new()
        {
            SchemaVersion = SchemaVersion,
            SettingsDirectory = SettingsDirectory,
            WorkspaceDirectory = WorkspaceDirectory,
            LogDirectory = LogDirectory,
            CacheDirectory = CacheDirectory,
            BackupDirectory = BackupDirectory,
            TempDirectory = TempDirectory,
        };

        /// <summary>True if at least one category has an override. Lets the UI hide
        /// "reset all" affordances when there's nothing to reset.</summary>
        public bool HasAny =>
               SettingsDirectory is not null || WorkspaceDirectory is not null
            || LogDirectory is not null || CacheDirectory is not null
            || BackupDirectory is not null || TempDirectory is not null;
    }
}
