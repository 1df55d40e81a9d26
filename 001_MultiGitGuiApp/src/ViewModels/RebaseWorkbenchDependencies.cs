using MultiGitGui.App.Services;
using MultiGitGui.Core.Git;

namespace MultiGitGui.App.ViewModels;

// Services used by the rebase workbench; every one is optional.
public sealed record RebaseWorkbenchDependencies(
    RebaseWorkbenchCallbacks? Callbacks = null,
    IGitCommandService? Commands = null,
    ITargetedRefresh? Targeted = null,
    IDiffToolLauncher? DiffTool = null,
    IDialogService? Dialogs = null,
    IShellService? Shell = null);
