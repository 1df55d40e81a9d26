/*
 * Splits one repository's changed files into tracked, untracked and conflicted collections and
 * exposes flags and a summary for display. Those values are computed from the collections each
 * time they are read. Nothing raises their change notifications when the collections are edited,
 * so callers must invoke RaiseCounts afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Ui.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace MultiGitGui.App.ViewModels;

/// <summary>One repository's section in the multi-repo changed-file list (Tracked / Untracked
/// sub-headers, then a Conflicted section when files need resolution).</summary>
public sealed partial class RepositoryChangesGroupViewModel : ObservableObject
{
    public required RepositoryStatusViewModel Repository { get; init; }

    public ICommand? ViewRepoInDiffToolCommand { get; init; }

    public RangeObservableCollection<FileChangeViewModel> Tracked { get; } = new();

    public RangeObservableCollection<FileChangeViewModel> Untracked { get; } = new();

    public RangeObservableCollection<FileChangeViewModel> Conflicts { get; } = new();

    [ObservableProperty]
    private bool _isExpanded = true;

    public bool HasTracked => Tracked.Count > 0;

    public bool HasUntracked => Untracked.Count > 0;

    public bool HasConflicts => Conflicts.Count > 0;

    public bool IsEmpty => !HasTracked && !HasUntracked && !HasConflicts;

    public string Header => Repository.DisplayName;

    /// <summary>
    /// For example, 5 tracked files with 2 checked, 3 untracked with 1 checked and 1 conflict give
    /// "2/5 · 1/3 · ⚠1". The conflict part is left out when there are none.
    /// </summary>
    public string Summary
    {
        get
        {
            int staged = Tracked.Count(c => c.IsChecked);
            int staging = Untracked.Count(c => c.IsChecked);
            string summary = $"{staged}/{Tracked.Count} · {staging}/{Untracked.Count}";
            if (Conflicts.Count > 0)
            {
                summary += $" · ⚠{Conflicts.Count}";
            }

            return summary;
        }
    }

    /// <summary>
    /// Yields tracked files, then untracked, then conflicts, read lazily from the live collections.
    /// </summary>
    public IEnumerable<FileChangeViewModel> All => Tracked.Concat(Untracked).Concat(Conflicts);

    /// <summary>
    /// IsExpanded is left out here because it raises its own notification.
    /// </summary>
    public void RaiseCounts()
    {
        OnPropertyChanged(nameof(HasTracked));
        OnPropertyChanged(nameof(HasUntracked));
        OnPropertyChanged(nameof(HasConflicts));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(Summary));
    }
}
