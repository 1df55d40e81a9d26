/*
 * Describes one rendered diff row, plus the data captured when a diff is loaded. Only the
 * selection state and the search highlight spans can change after construction, and the toolkit
 * generates notifying properties for them; every other member is set once through init. A load
 * context pins the repository, the scope and an optional commit, and may carry worktree edit data
 * with both side texts, plus the encoding and line ending to reuse when writing back.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.SyntaxHighlighting;

namespace MultiGitGui.Ui.ViewModels;

public sealed partial class DiffRowViewModel : ObservableObject
{
    /// <summary>
    /// The generated IsSelected property raises change notifications, so the view can toggle the
    /// highlight without rebuilding rows.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
    [ObservableProperty]
    private ImmutableArray<InlineSpan> _searchSpans = ImmutableArray<InlineSpan>.Empty;

    public required DiffRowKind RowKind { get; init; }

    public string OldLineNumber { get; init; }

    public string NewLineNumber { get; init; }

    public string Text { get; init; } = string.Empty;

    /// <summary>用于合并冲突块内手动选择。null 表示非冲突块行。</summary>
    public DiffHunk? Hunk { get; init; }

    /// <summary>
    /// Stays -1 unless the row was given a position inside a hunk.
    /// </summary>
    public int LineIndexInHunk { get; init; } = -1;

    public ImmutableArray<InlineSpan> InlineSpans { get; init; } = ImmutableArray<InlineSpan>.Empty;

    public ImmutableArray<SyntaxSpan> SyntaxSpans { get; init; } = ImmutableArray<SyntaxSpan>.Empty;

    public DiffFile? File { get; init; }

    public bool ShowFileStats { get; init; }

    /// <summary>“+N”；由 MainWindow 预渲染，不在此依赖 Strings。</summary>
    public string FileAddedText { get; init; }

    public string FileRemovedText { get; init; }

    /// <summary>
    /// Only hunk lines and file patch lines can be selected; any other row kind returns false.
    /// </summary>
    public bool IsSelectable => RowKind is DiffRowKind.HunkLine or DiffRowKind.FilePatchLine;
    public int SkipCount { get; init; }
    public string ExpandKey { get; init; }
}

/// <summary>计算 Diff 时把“这份 diff 对应什么”钉死，供合并冲突就地编辑在应用选择时的一手状态回查。</summary>
public sealed class DiffLoadContext
{
    public required string RepositoryPath { get; init; }

    public required DiffScope Scope { get; init; }

    public string? CommitId { get; init; }

    public DiffWorktreeEdit? WorktreeEdit { get; init; }

    public string? WorktreeReadOnlyReason { get; init; }
}

/// <summary>工作区冲突项的右栏可编辑文本 + 落盘时需要沿用的文件属性，只在加载时一次性捕获。</summary>
public sealed class DiffWorktreeEdit
{
    public required string FullPath { get; init; }

    public required string LeftText { get; init; }

    public required string RightText { get; init; }

    public required MultiGitGui.Core.Text.TextFileEncoding.EditorEncoding Encoding { get; init; }

    public required string Eol { get; init; }
}
