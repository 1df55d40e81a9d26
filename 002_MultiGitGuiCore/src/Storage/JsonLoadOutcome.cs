namespace MultiGitGui.Core.Storage;

/// <summary>
/// Corrupt means the file was read but could not be parsed; Unreadable means it could not be read.
/// Success is another name for Loaded; JsonFileStore never reports the two version outcomes.
/// </summary>
public enum JsonLoadOutcome
{
    Loaded,
    Success = Loaded,
    MigrationRequired,
    UnsupportedVersion,
    Missing,
    Corrupt,
    Unreadable
}
