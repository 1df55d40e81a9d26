using System.Collections.Immutable;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Git;

namespace MultiGitGui.App.ViewModels;

/// <summary>One editor-style result row, shared by the search modes.</summary>
public sealed class SearchHitViewModel
{
    public required SearchMode Mode { get; init; }

    public required string RepositoryPath { get; init; }

    public required string RepositoryName { get; init; }

    public string? CommitId { get; init; }

    public required string Title { get; init; }

    /// <summary>
    /// Title text decomposed into its matched and unmatched runs, so the view can bold the actual
    /// match. Empty for rows with no per-character match information - a commit hit or an Everything
    /// file result - in which case the view shows <see cref="Title"/> plainly instead.
    /// </summary>
    public ImmutableArray<InlineSpan> TitleSpans { get; init; } = ImmutableArray<InlineSpan>.Empty;

    public CommitInfo? Commit { get; init; }

    public string? Path { get; init; }

    public int? LineNumber { get; init; }

    public string? Subtitle { get; init; }

    public string DisplayPath
    {
        get
        {
            // A line number is appended only to a non-empty path, for example "src/App.cs:42".
            // Otherwise the path, or an empty string, is shown alone.
            if (LineNumber is { } lineNumber && Path is { Length: > 0 } path)
            {
                return $"{path}:{lineNumber}";
            }

            return Path ?? string.Empty;
        }
    }
}

/// <summary>A repository-labelled result-set for <see cref="MultiGitGui.App.Ui.Search.SearchResultsView"/>.</summary>
public sealed partial class SearchGroupViewModel : ObservableObject
{
    public required string RepositoryPath { get; init; }

    public required string RepositoryName { get; init; }

    [ObservableProperty]
    private bool _isExpanded = true;

    /// <summary>
    /// Setting this raises no change notification. Call NotifyHeader afterwards so the "+" marker
    /// appears.
    /// </summary>
    public bool Truncated { get; set; }

    public int HitCount => Hits.Count;

    /// <summary>
    /// For example, 50 hits with more left out gives "Repo (50+)".
    /// </summary>
    public string Header => Truncated
        ? $"{RepositoryName} ({HitCount}+)"
        : $"{RepositoryName} ({HitCount})";

    /// <summary>
    /// Changes to Hits do not refresh Header by themselves. NotifyHeader must follow each merge.
    /// </summary>
    public ObservableCollection<SearchHitViewModel> Hits { get; } = [];

    /// <summary>Refreshes the derived header after an incremental hit merge changed <see cref="HitCount"/>.</summary>
    public void NotifyHeader() => OnPropertyChanged(nameof(Header));
}
