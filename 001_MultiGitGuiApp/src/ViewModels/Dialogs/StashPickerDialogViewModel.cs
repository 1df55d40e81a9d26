using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// One repository's worth of stash selections for the cross-repo picker.
/// </summary>
public sealed partial class StashPickerRepoViewModel : ObservableObject
{
    public required string RepositoryName { get; init; }
    public required string RepositoryPath { get; init; }
    public required IReadOnlyList<StashInfo> Stashes { get; init; }
    public bool HasStashes => Stashes.Count > 0;
    public string EmptyLabel { get; init; } = string.Empty;

    /// <summary>
    /// Starts null, so no stash is preselected.
    /// </summary>
    [ObservableProperty]
    private StashInfo? _selectedStash;

    /// <summary>
    /// Every repository starts included.
    /// </summary>
    [ObservableProperty]
    private bool _include = true;
}

/// <param name="Selections">The chosen stashes (one per included repository).</param>
/// <param name="Pop">Pop instead of apply.</param>
/// <param name="RestoreIndex">git stash apply/pop --index.</param>
public sealed record StashPickResult(
    IReadOnlyList<StashSelection> Selections,
    bool Pop,
    bool RestoreIndex);
