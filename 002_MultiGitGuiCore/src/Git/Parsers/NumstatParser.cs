/*
 * Turns a NUL-split numstat stream into CommitFileChange entries, one for each record that ends up
 * with a non-empty path. Each token loses its leading line breaks and is split at its first two
 * tabs into the insertion count, the deletion count and a remainder. An empty remainder means the
 * next two tokens hold the old and new paths, and the loop consumes them by advancing its own
 * index.
 */
namespace MultiGitGui.Core.Git.Parsers;

using System.Collections.Immutable;
using System.Globalization;
using MultiGitGui.Core.Models;

/// <summary>
/// Parses the record stream of
/// <c>git show --numstat -z --find-renames</c>.
///
/// Plain records read <c>insertions TAB deletions TAB path NUL</c>; binary
/// files read <c>- TAB - TAB path NUL</c>. Renames and copies switch to the
/// form <c>ins TAB del TAB NUL oldpath NUL newpath NUL</c>.
/// </summary>
public static class NumstatParser
{
    public static ImmutableArray<CommitFileChange> Parse(string output)
    {
        var builder = ImmutableArray.CreateBuilder<CommitFileChange>();
        var tokens = output.Split('\0');

        for (var i = 0; i < tokens.Length; i++)
        {
            var record = tokens[i].TrimStart('\n', '\r');
            if (record.Length == 0)
            {
                continue;
            }

            // A token without two tabs is not a count record, so it is skipped.
            var firstTab = record.IndexOf('\t');
            if (firstTab < 0)
            {
                continue;
            }

            var secondTab = record.IndexOf('\t', firstTab + 1);
            if (secondTab < 0)
            {
                continue;
            }

            var insertionsToken = record[..firstTab];
            var deletionsToken = record[(firstTab + 1)..secondTab];
            var remainder = record[(secondTab + 1)..];

            var isBinary = insertionsToken == "-" || deletionsToken == "-";
            // A "-" marker fails to parse and becomes 0, so "-\t-\tlogo.png" yields 0 and 0 with
            // IsBinary set.
            var additions = ParseCount(insertionsToken);
            var deletions = ParseCount(deletionsToken);

            string? oldPath;
            string newPath;
            if (remainder.Length == 0)
            {
                // Advancing i consumes the path tokens so the loop never reads them as records; a
                // stream that ends early leaves an empty path, which is dropped below.
                oldPath = i + 1 < tokens.Length ? tokens[++i] : string.Empty;
                newPath = i + 1 < tokens.Length ? tokens[++i] : string.Empty;
            }
            else
            {
                oldPath = null;
                newPath = remainder;
            }

            if (newPath.Length == 0)
            {
                continue;
            }

            // Kind is Renamed only when a non-empty old path was read, otherwise Modified.
            builder.Add(new CommitFileChange
            {
                Path = newPath,
                OriginalPath = oldPath is { Length: > 0 } ? oldPath : null,
                Kind = oldPath is { Length: > 0 }
                    ? ChangeKind.Renamed
                    : ChangeKind.Modified,
                Additions = additions,
                Deletions = deletions,
                IsBinary = isBinary,
            });
        }

        return builder.ToImmutable();
    }

    private static int ParseCount(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ? count : 0;
}
