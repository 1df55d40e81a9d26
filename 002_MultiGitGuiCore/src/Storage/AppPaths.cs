/*
 * Provides the storage layout, its diagnostics and a layout change event. It also gives paths: a
 * directory ensured per category, and a temp file path built from a prefix and an extension.
 */
namespace MultiGitGui.Core.Storage;

public interface IStoragePathProvider
{
    StorageLayout Layout { get; }
    IReadOnlyList<StorageDiagnostic> Diagnostics { get; }
    event EventHandler<StorageLayout>? LayoutChanged;
    string EnsureDirectory(StorageCategory category);
    string GetTempFilePath(string prefix, string extension);
}

public enum StorageCategory { Settings, Workspace, Logs, Cache, Backups, Temp }
