namespace MultiGitGui.Core.Editor;

/// <summary>
/// How whitespace counts when two lines are compared: fully, ignoring changes in the amount of
/// whitespace, or ignoring all whitespace.
/// </summary>
public enum WhitespaceComparePolicy
{
    CompareAll,
    IgnoreChanges,
    IgnoreAll
}
