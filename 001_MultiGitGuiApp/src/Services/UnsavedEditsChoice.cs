namespace MultiGitGui.App.Services;

/// <summary>The answer to the unsaved-edits prompt. Cancel is the default, so a dismissed dialog cancels.</summary>
public enum UnsavedEditsChoice
{
    Cancel,
    Save,
    Discard,
}
