namespace MultiGitGui.App.ViewModels;

/// <summary>How a rebase workbench opens: a plain linear replay or an editable plan.</summary>
public enum RebaseWorkbenchPreset
{
    Linear,
    Interactive,
}

/// <summary>The rebase workbench's page state, from planning through replay stops to the end.</summary>
public enum RebaseWorkbenchPhase
{
    Planning,
    Loading,
    Starting,
    Running,
    Continuing,
    EditStop,
    EmptyStop,
    SplitStop,
    ConflictStop,
    ErrorStop,
    ForcePushStop,
    ForcePushing,
    Foreign,
    Completed,
    Aborted,
}
