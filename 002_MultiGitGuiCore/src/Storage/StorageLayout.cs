using System;
using System.Collections.Generic;
using System.IO;

namespace MultiGitGui.Core.Storage
{
    /// <summary>
    /// The resolved on-disk layout for the persisted storage locations plus the three
    /// housekeeping buckets (cache, backups, temp). Built once at startup by
    /// <see cref="StorageLayoutStore"/>; every manager writes through this instance so the
    /// whole app agrees on where bytes go.
    /// </summary>
    public sealed record StorageLayout
    {
        /// <summary>Root directory everything (including housekeeping buckets) hangs off.</summary>
        public required string DataRoot { get; init; }
        /// <summary>
        /// Settings and Workspace can resolve to the same directory, since both default to
        /// "config"; the file names kept under each are distinct so they can share it.
        /// </summary>
        public required string SettingsDirectory { get; init; }
        public required string WorkspaceDirectory { get; init; }
        public required string LogDirectory { get; init; }
        /// <summary>
        /// Cache, Backups and Temp are the housekeeping buckets; each has its own default
        /// subdirectory, so none shares a folder with config or logs.
        /// </summary>
        public required string CacheDirectory { get; init; }
        public required string BackupDirectory { get; init; }
        public required string TempDirectory { get; init; }
        /// <summary>
        /// Source drives IsRootPinnedExternally, so any new source that the UI must not relocate
        /// has to be added to that pattern as well.
        /// </summary>
        public required StorageRootSource Source { get; init; }

        /// <summary>
        /// True when DataRoot came from an env var or the command line (--data-dir), i.e. the user
        /// may not change where it lives through the UI -- doing so would silently be overridden
        /// next start.
        /// </summary>
        public bool IsRootPinnedExternally => Source is StorageRootSource.Environment
                                                  or StorageRootSource.CommandLine;

        /// <summary>Convenience: canonical settings-category file paths, used by every store ctor.</summary>
        public string SettingsFile => Path.Combine(SettingsDirectory, "settings.json");
        /// <summary>
        /// These two files sit beside settings.json in SettingsDirectory, so overriding Settings
        /// moves all three together.
        /// </summary>
        public string DiffToolWindowFile => Path.Combine(SettingsDirectory, "difftool.window.json");
        public string GerritCredentialFile => Path.Combine(SettingsDirectory, "gerrit-credential.json");
        /// <summary>
        /// With no overrides this resolves under the same "config" folder as settings.json.
        /// </summary>
        public string WorkspaceFile => Path.Combine(WorkspaceDirectory, "workspace.json");

        /// <summary>Where storage-override JSON itself lives -- always under the data root.</summary>
        public string StorageOverridesFile => Path.Combine(DataRoot, "storage.json");

        /// <summary>The resolved directory for a category. Throws for an unknown category.</summary>
        public string Directory(StorageCategory category) => category switch
        {
            StorageCategory.Settings => SettingsDirectory,
            StorageCategory.Workspace => WorkspaceDirectory,
            StorageCategory.Logs => LogDirectory,
            StorageCategory.Cache => CacheDirectory,
            StorageCategory.Backups => BackupDirectory,
            StorageCategory.Temp => TempDirectory,
            _ => throw new ArgumentOutOfRangeException(nameof(category)),
        };

        /// <summary>
        /// Every directory the layout owns, in a stable order (root first).
        /// </summary>
        public IEnumerable<string> AllDirectories()
        {
            // Root comes first so callers creating directories in order make the parent before any
            // child; shared paths such as config appear twice and need idempotent handling.
            yield return DataRoot;
            yield return SettingsDirectory;
            yield return WorkspaceDirectory;
            yield return LogDirectory;
            yield return CacheDirectory;
            yield return BackupDirectory;
            yield return TempDirectory;
        }

        /// <summary>
        /// Default subdirectory name for a category. The two persisted-state categories
        /// (Settings, Workspace) deliberately share "config"; the housekeeping buckets get
        /// their own names so "config/" never collides with "logs/"/"cache/"/etc.
        /// </summary>
        public static string DefaultSubdirectory(StorageCategory category) => category switch
        {
            StorageCategory.Settings => "config",
            StorageCategory.Workspace => "config",
            StorageCategory.Logs => "logs",
            StorageCategory.Cache => "cache",
            StorageCategory.Backups => "backups",
            StorageCategory.Temp => "temp",
            _ => throw new ArgumentOutOfRangeException(nameof(category)),
        };
    }
}
