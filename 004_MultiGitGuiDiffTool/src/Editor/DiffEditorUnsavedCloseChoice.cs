namespace MultiGitGui.DiffTool.Editor;

/// <summary>The answer to the unsaved-edits prompt shown when an editor window closes.</summary>
public enum DiffEditorUnsavedCloseChoice
{
    SaveAndExit,
    DiscardExit,
    Cancel,
}
