namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

/// <summary>
/// Result returned from the Gerrit cherry-pick dialog to the caller.
/// </summary>
public sealed record GerritCherryPickDialogResult
{
    /// <summary>True when the change is applied to a local repository.</summary>
    public required bool IsLocal { get; init; }

    /// <summary>Path of the chosen repository, when there is one.</summary>
    public string? RepositoryPath { get; init; }

    /// <summary>Remote configured for the chosen repository.</summary>
    public string? ConfiguredRemoteName { get; init; }

    /// <summary>Remote to use for the operation.</summary>
    public string? RemoteName { get; init; }

    /// <summary>Destination branch.</summary>
    public string? DestinationBranch { get; init; }
}
