namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

/// <summary>
/// A Gerrit change selected for cherry-picking, with its current patch set.
/// </summary>
public sealed record GerritCherryPickChange(
    int Number,
    string Subject,
    string Project,
    string Branch,
    int PatchSetNumber,
    string CurrentRevision,
    string PatchSetRef);
