namespace MultiGitGui.Core.Editor;

/// <summary>A caret position in rendered visual-row space, shared by the editor surfaces.</summary>
public readonly record struct ViewPosition(int ViewLine, int Column);
