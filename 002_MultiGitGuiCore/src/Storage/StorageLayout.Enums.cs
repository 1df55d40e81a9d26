/*
 * Enums for where the storage root came from and for diagnostic severity.
 */
namespace MultiGitGui.Core.Storage;

public enum StorageRootSource
{
    CommandLine,
    Environment,
    Portable,
    Pointer,
    PlatformDefault
}

public enum StorageDiagnosticSeverity { Information, Warning, Error }
