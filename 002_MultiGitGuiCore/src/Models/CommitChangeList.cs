using System.Collections.Immutable;

namespace MultiGitGui.Core.Models;

/// <summary>
/// Folds a porcelain entry list down to one row per path for a changed-files list.
/// </summary>
public static class CommitChangeList
{
    /// <summary>
    /// Returns one row per path; a tracked rename/copy keeps its own kind rather than a
    /// generic Modified.
    /// </summary>
    public static ImmutableArray<FileChange> Fold(
        IEnumerable<FileChange>? porcelain)
    {
        // A null input folds to an empty list rather than throwing.
        if (porcelain is null)
        {
            return ImmutableArray<FileChange>.Empty;
        }

        // The same path holds the index row and the work-tree row on a file with both
        // staged and unstaged edits: folded to ONE row so it is listed once. Paths are
        // grouped by ordinal comparison.
        var byPath = new Dictionary<string, List<FileChange>>(StringComparer.Ordinal);
        // Insertion order of the first row per path is kept, so the output follows the input's
        // path order.
        foreach (var entry in porcelain)
        {
            if (!byPath.TryGetValue(entry.Path, out var group))
            {
                group = new List<FileChange>();
                byPath[entry.Path] = group;
            }

            group.Add(entry);
        }

        var builder = ImmutableArray.CreateBuilder<FileChange>();
        foreach (var (path, entries) in byPath)
        {
            // A conflicted row owns the path: it stands alone.
            var conflicted = entries.FirstOrDefault(static c => c.Area == ChangeArea.Conflicted);
            // A conflict overrides any staged or unstaged rows for the same path; only its own
            // fields are copied, except the submodule flag, which is true if any row for the path
            // says so.
            if (conflicted is not null)
            {
                builder.Add(
                    new FileChange
                    {
                        Path = conflicted.Path,
                        OriginalPath = conflicted.OriginalPath,
                        Area = ChangeArea.Conflicted,
                        Kind = ChangeKind.Unmerged,
                        SimilarityScore = conflicted.SimilarityScore,
                        StatusCode = conflicted.StatusCode,
                        IsSubmodule = entries.Any(static e => e.IsSubmodule),
                        HeadMode = conflicted.HeadMode,
                        IndexMode = conflicted.IndexMode,
                        WorkTreeMode = conflicted.WorkTreeMode,
                        ConflictDescription = conflicted.ConflictDescription,
                    });
                continue;
            }

            // No staged or unstaged row: only an untracked row can still be listed.
            if (!entries.Any(static c => c.Area is ChangeArea.Staged or ChangeArea.Unstaged))
            {
                // Paths with neither a tracked nor an untracked row, such as only ignored rows,
                // produce no output row.
                if (entries.Any(static c => c.Area == ChangeArea.Untracked))
                {
                    // Only the first untracked row for the path is used; rename and mode data are
                    // not carried over.
                    var untracked = entries.First(static c => c.Area == ChangeArea.Untracked);
                    builder.Add(
                        new FileChange
                        {
                            Path = untracked.Path,
                            Area = ChangeArea.Untracked,
                            Kind = ChangeKind.Untracked,
                            StatusCode = untracked.StatusCode,
                            IsSubmodule = untracked.IsSubmodule,
                        });
                }

                continue;
            }

            // The first row that carries rename information supplies it.
            var originalPath = entries.FirstOrDefault(static c => !string.IsNullOrEmpty(c.OriginalPath))
                ?.OriginalPath;
            var similarity = entries.FirstOrDefault(static c => c.SimilarityScore is not null)
                ?.SimilarityScore;
            var statusCode = entries.FirstOrDefault(static c => c.StatusCode is not null)
                ?.StatusCode;
            var anySubmodule = entries.Any(static c => c.IsSubmodule);

            // The modes are path-scoped, so any of the folded rows
            // carries the same values: the first that has one.
            var headMode = entries.FirstOrDefault(static c => c.HeadMode is not null)?.HeadMode;
            var indexMode = entries.FirstOrDefault(static c => c.IndexMode is not null)?.IndexMode;
            var workTreeMode = entries
                .FirstOrDefault(static c => c.WorkTreeMode is not null)?.WorkTreeMode;

            // Most interesting tracked kind wins.
            var kind = PickTrackedKind(entries);

            // The folded tracked row is always marked Unstaged, even when every source row was
            // Staged.
            builder.Add(
                new FileChange
                {
                    Path = path,
                    OriginalPath = originalPath,
                    Area = ChangeArea.Unstaged,
                    Kind = kind,
                    SimilarityScore = similarity,
                    StatusCode = statusCode,
                    IsSubmodule = anySubmodule,
                    HeadMode = headMode,
                    IndexMode = indexMode,
                    WorkTreeMode = workTreeMode,
                });
        }

        // Output has at most one row per ordinal-distinct path; paths differing only by case stay
        // separate.
        return builder.ToImmutable();
    }

    // Picks one kind when the folded rows disagree, in this order: renamed, copied,
    // deleted, added, type-changed, modified.
    private static ChangeKind PickTrackedKind(IReadOnlyList<FileChange> entries)
    {
        // Example: a path staged as Added and unstaged as Modified folds to Added.
        if (entries.Any(static c => c.Kind == ChangeKind.Renamed))
        {
            return ChangeKind.Renamed;
        }

        if (entries.Any(static c => c.Kind == ChangeKind.Copied))
        {
            return ChangeKind.Copied;
        }

        if (entries.Any(static c => c.Kind == ChangeKind.Deleted))
        {
            return ChangeKind.Deleted;
        }

        if (entries.Any(static c => c.Kind == ChangeKind.Added))
        {
            return ChangeKind.Added;
        }

        if (entries.Any(static c => c.Kind == ChangeKind.TypeChanged))
        {
            return ChangeKind.TypeChanged;
        }

        if (entries.Any(static c => c.Kind == ChangeKind.Modified))
        {
            return ChangeKind.Modified;
        }

        // None of those kinds: fall back to the first staged or unstaged row's kind,
        // unless it is unset.
        var stagedKind = entries.FirstOrDefault(c => c.Area is ChangeArea.Staged or ChangeArea.Unstaged)?.Kind;
        // An unset kind (the enum default) or no tracked row at all falls back to Modified.
        return stagedKind is { } k && k != default ? k : ChangeKind.Modified;
    }
}
