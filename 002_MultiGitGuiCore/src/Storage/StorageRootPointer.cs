namespace MultiGitGui.Core.Storage
{
    /// <summary>
    /// The tiny bootstrap file that tells the app where its data root lives. Its own
    /// location never moves, no matter what DataRoot ends up resolving to afterwards,
    /// so the resolver can always find it.
    ///
    /// Only contains the data root itself. Resetting the pointer is a supported way to
    /// "uproot" -- the next start then falls back to DataRoot defaults.
    /// </summary>
    public sealed class StorageRootPointer
    {
        /// <summary>
        /// Versioned separately from StorageOverrides; the two files can evolve independently.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Defaults to the current version so a newly written pointer is tagged with it.
        /// </summary>
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>
        /// Absolute path to the data root. Null/empty means "no pointer set" -- just keep
        /// using defaults.
        /// </summary>
        public string? DataRoot { get; set; }

        /// <summary>Timestamp of the pointer. Informational only.</summary>
        public string? UpdatedAt { get; set; }
    }
}
