namespace MultiGitGui.DiffTool.Editor;

/// <summary>How much of the editor's command strip is shown: labelled buttons, icons only, or nothing.</summary>
public enum CommandStripDensity
{
    Expanded,
    IconOnly,
    Hidden,
}
