/*
 * Wraps one FileChange for display in a change list. Read-only properties come from the change's
 * path, area, glyph and conflict text. Check state and line statistics are observable and
 * settable. Each statistics change also raises a notification for LineStatsText so the bound text
 * refreshes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Models;
using MultiGitGui.Ui.Helpers;

using System.IO;

namespace MultiGitGui.App.ViewModels;

public sealed partial class FileChangeViewModel : ObservableObject
{
    public required FileChange Change { get; init; }
    public required RepositoryStatusViewModel Repository { get; init; }

    /// <summary>
    /// Defaults to true unless set at initialization.
    /// </summary>
    public bool HasPorcelainDelta { get; init; } = true;
    public string Path => Change.Path;
    public string DisplayPath => Change.DisplayPath;
    public ChangeArea Area => Change.Area;

    public FileTreeIconKind IconKind => FileTreeIcons.KindForNode(System.IO.Path.GetFileName(Path), isDirectory: false);
    public bool IsStaged => Change.Area == ChangeArea.Staged;
    public bool IsConflicted => Change.Area == ChangeArea.Conflicted;
    public bool IsUntracked => Change.Area == ChangeArea.Untracked;
    /// <summary>
    /// Only the unstaged area counts here, so staged, conflicted and untracked files all report
    /// false.
    /// </summary>
    public bool IsTracked => Change.Area == ChangeArea.Unstaged;
    public string StatusGlyph => Change.StatusGlyph;
    public string? ConflictDescription => Change.ConflictDescription;

    public string Tooltip
    {
        get
        {
            string? conflict = ConflictDescription;
            // The conflict description goes on a second line only when it is non-empty.
            return string.IsNullOrEmpty(conflict) ? DisplayPath : DisplayPath + "\n" + conflict;
        }
    }

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private int? _additions;

    [ObservableProperty]
    private int? _deletions;

    [ObservableProperty]
    private bool? _isBinary;

    /// <summary>
    /// When set, the unknown text replaces whatever the addition, deletion and binary values hold.
    /// </summary>
    [ObservableProperty]
    private bool _isStatsUnknown;

    // Missing stats must not be indistinguishable from “0/0”.
    public string LineStatsText => IsStatsUnknown
        ? MultiGitGui.Core.Models.LineStatsText.FormatUnknown()
        : MultiGitGui.Core.Models.LineStatsText.Format(Additions, Deletions, IsBinary);

    partial void OnAdditionsChanged(int? value) => OnPropertyChanged(nameof(LineStatsText));

    partial void OnDeletionsChanged(int? value) => OnPropertyChanged(nameof(LineStatsText));

    partial void OnIsBinaryChanged(bool? value) => OnPropertyChanged(nameof(LineStatsText));

    partial void OnIsStatsUnknownChanged(bool value) => OnPropertyChanged(nameof(LineStatsText));
}
