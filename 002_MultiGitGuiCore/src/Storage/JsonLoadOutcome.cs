namespace MultiGitGui.Core.Storage;

/// <summary>
/// Corrupt means the file was read but could not be parsed; Unreadable means it could not be read.
/// </summary>
public enum JsonLoadOutcome
{
    Loaded,
    Missing,
    Corrupt,
    Unreadable
}
