namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>Where the push dialog takes the target ref from.</summary>
public enum PushTargetSource
{
    CurrentBranch,
    UpstreamBranch,
    SpecificBranch,
    CustomTemplate,
}

/// <summary>A push target source with its shown label.</summary>
public sealed record PushTargetSourceOption(PushTargetSource Value, string Label);
