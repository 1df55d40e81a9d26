namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>Where the update dialog stands.</summary>
public enum UpdateDialogState
{
    Checking,
    UpToDate,
    Available,
    Downloading,
    Failed,
}
