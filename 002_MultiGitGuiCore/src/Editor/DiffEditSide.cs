namespace MultiGitGui.Core.Editor;

/// <summary>
/// The two panes of an aligned diff editor: Left is the old text, Right the new one.
/// </summary>
public enum DiffEditSide
{
    Left,
    Right
}
