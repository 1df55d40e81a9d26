namespace MultiGitGui.Ui.Controls;

/// <summary>Which shadows one draw call takes: all of them, only the outer ones, or only the inset ones.</summary>
public enum BoxShadowPass
{
    Default,
    Outer,
    Inset,
}
