namespace MultiGitGui.Core.Editor;

/// <summary>
/// The mark one pixel of the difference locator bar shows for the rows it covers.
/// </summary>
public enum LocatorMark
{
    None,
    Added,
    Removed,
    Modified,
    HandEdited
}
