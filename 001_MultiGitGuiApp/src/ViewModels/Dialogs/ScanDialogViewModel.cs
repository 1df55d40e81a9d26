using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Services;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>The scan dialog's result: the checked repositories plus where to put them.</summary>
public sealed record ScanDialogResult(
    IReadOnlyList<DiscoveredRepository> Repositories,
    string? TargetProjectId,
    string? NewProjectName);

/// <summary>A grid row: one discovered repository with its selection checkbox.</summary>
public sealed partial class ScanResultViewModel : ObservableObject
{
    public required DiscoveredRepository Discovered { get; init; }
    /// <summary>
    /// The toolkit generates IsChecked with change notification, which the row's checkbox binds to.
    /// </summary>
    [ObservableProperty] private bool _isChecked;

    public string Path => Discovered.Path;
    public string Name => Discovered.Name;
    public string Kind => Discovered.Kind.ToString();
    public bool AlreadyTracked => Discovered.AlreadyTracked;
    public string Branch => Discovered.CurrentBranch;
    public string OriginUrl => Discovered.OriginUrl;
}

/// <summary>A target-project picker entry.</summary>
public sealed class ScanProjectOption
{
    /// <summary>Null = "create a new project from the given name".</summary>
    public string? ProjectId { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Derived from ProjectId, so the entry with a null id is the new-project choice.
    /// </summary>
    public bool IsNewProject => ProjectId is null;
    /// <summary>
    /// Item controls without a template display ToString(), so this keeps the picker listing Name.
    /// </summary>
    public override string ToString() => Name;
}
