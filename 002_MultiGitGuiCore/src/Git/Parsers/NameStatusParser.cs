namespace MultiGitGui.Core.Git.Parsers;

using System.Collections.Immutable;
using MultiGitGui.Core.Models;

/// <summary>
/// Parses the NUL-delimited output of
/// <c>git diff --name-status -z</c> into <see cref="FileChange"/> records.
///
/// Record layout is <c>STATUS NUL PATH NUL</c> or, for rename and copy,
/// <c>R&lt;score&gt; NUL OLD NUL NEW NUL</c>. Score digits attach to the
/// status letter (e.g. <c>R100</c>). Unknown status letters map to
/// <see cref="ChangeKind.Unknown"/> rather than failing. Records with an
/// empty path are skipped, not faulted.
/// </summary>
public static class NameStatusParser
{
    public static ImmutableArray<FileChange> Parse(string output)
    {
        var builder = ImmutableArray.CreateBuilder<FileChange>();
        var tokens = output.Split('\0');

        for (var i = 0; i < tokens.Length; i++)
        {
            var status = tokens[i].TrimStart('\n', '\r');
            if (status.Length == 0)
            {
                continue;
            }

            var code = status[0];
            var kind = MapKind(code);
            int? score = null;

            // The score is parsed without an explicit culture, so it follows the current culture's
            // integer rules.
            if ((code == 'R' || code == 'C') && status.Length > 1 &&
                int.TryParse(status[1..], out var parsedScore))
            {
                score = parsedScore;
            }

            string originalPath;
            string path;

            if (code == 'R' || code == 'C')
            {
                // A status token with no following path ends parsing; no partial record is
                // produced.
                if (i + 1 >= tokens.Length) break;
                originalPath = tokens[++i];
                if (i + 1 >= tokens.Length) break;
                path = tokens[++i];

                // Skip records without a path.
                if (string.IsNullOrEmpty(path)) continue;

                // An empty old path is recorded as none.
                if (string.IsNullOrEmpty(originalPath)) originalPath = null!;
            }
            else
            {
                if (i + 1 >= tokens.Length) break;
                path = tokens[++i];
                if (string.IsNullOrEmpty(path)) continue;
                originalPath = null!;
            }

            builder.Add(new FileChange
            {
                Path = path,
                OriginalPath = originalPath,
                Area = ChangeArea.Unstaged,
                Kind = kind,
                SimilarityScore = score,
                StatusCode = status,
            });
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Only the first letter decides the kind; "U" covers every unmerged state.
    /// </summary>
    private static ChangeKind MapKind(char code) => code switch
    {
        'A' => ChangeKind.Added,
        'M' => ChangeKind.Modified,
        'D' => ChangeKind.Deleted,
        'R' => ChangeKind.Renamed,
        'C' => ChangeKind.Copied,
        'T' => ChangeKind.TypeChanged,
        'U' => ChangeKind.Unmerged,
        _ => ChangeKind.Unknown,
    };
}
