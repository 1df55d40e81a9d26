namespace MultiGitGui.Core.DiffTool;

/// <summary>
/// How a path can be opened in a compare: as text, as an image, as binary, or not at all.
/// </summary>
public enum DiffOpenKind
{
    Text,
    Image,
    Binary,
    Unsupported
}
