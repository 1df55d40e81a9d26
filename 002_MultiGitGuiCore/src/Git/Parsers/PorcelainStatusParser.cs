/*
 * Builds the argument list for git status in porcelain v2 form with NUL separators, then turns its
 * output into one PorcelainStatus. Parse splits the output on NUL and dispatches each record on
 * its first character to header, ordinary, rename/copy, conflict, untracked or ignored handling.
 * All results build up in locals that the helpers update by ref, and one immutable status is
 * returned at the end. A rename/copy record consumes the following record as its original path, so
 * the loop index moves two steps for it. An ordinary or rename record whose index and worktree
 * codes are both set yields two FileChange entries, one Staged and one Unstaged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git.Parsers;

/// <summary>
/// Parses <c>git status --porcelain=v2 -z --branch --show-stash</c> output.
///
/// The v2 format is stable and machine-oriented: every record is NUL
/// terminated, paths are raw (unquoted, U+0000 terminated), and rename/copy
/// records are followed by their original path as the next NUL-terminated
/// field.
/// </summary>
public static class PorcelainStatusParser
{
    /// <summary>Config overrides appended to every git invocation.</summary>
    public static IReadOnlyList<string> ConfigOverrides { get; } = new[]
    {
        "core.quotepath=false",
    };

    /// <summary>Arguments for the status command (appended to <c>git status</c>).</summary>
    public static IReadOnlyList<string> BuildArguments(bool includeIgnored = false) => new[]
    {
        "status",
        "--porcelain=v2",
        "-z",
        "--branch",
        "--show-stash",
        "--untracked-files=all",
        includeIgnored ? "--ignored=matching" : "--ignored=no",
        "--find-renames",
    };

    /// <summary>
    /// Fields without a matching header stay at their defaults: null strings, zero counts, and
    /// false flags.
    /// </summary>
    public static PorcelainStatus Parse(string output)
    {
        string? headCommitId = null;
        string? branch = null;
        string? upstream = null;
        int ahead = 0, behind = 0;
        bool hasAheadBehind = false;
        bool unborn = false, detached = false;
        int? stashCount = null;

        ImmutableArray<FileChange>.Builder changes = ImmutableArray.CreateBuilder<FileChange>();
        int staged = 0, unstaged = 0, untracked = 0, conflicts = 0;

        // The final terminator leaves an empty last element, which the length check skips, as it
        // does any doubled NUL. Records starting with any other character are ignored.
        string[] records = output.Split('\0');
        for (int i = 0; i < records.Length; i++)
        {
            string record = records[i];
            if (record.Length == 0)
            {
                continue;
            }

            switch (record[0])
            {
                case '#':
                    ParseHeader(record, ref headCommitId, ref branch, ref upstream, ref ahead, ref behind,
                        ref hasAheadBehind, ref unborn, ref detached, ref stashCount);
                    break;

                case '1':
                    ParseOrdinary(record, ref changes, ref staged, ref unstaged);
                    break;

                case '2':
                    // The original path is the next NUL-terminated field.
                    string originalPath = i + 1 < records.Length ? records[++i] : string.Empty;
                    // When a rename record is the last element, originalPath is empty here and is
                    // later stored as null.
                    ParseRenameCopy(record, originalPath, ref changes, ref staged, ref unstaged);
                    break;

                case 'u':
                    ParseConflict(record, ref changes, ref conflicts);
                    break;

                case '?':
                    // The record is "? " followed by the path, so slicing from index 2 drops the
                    // marker and the space; a record of two or fewer characters has no path and is
                    // skipped.
                    if (record.Length > 2)
                    {
                        changes.Add(new FileChange
                        {
                            Path = record[2..],
                            Area = ChangeArea.Untracked,
                            Kind = ChangeKind.Untracked,
                            StatusCode = "??",
                        });
                        // Ignored entries go into Changes but feed no counter.
                        untracked++;
                    }
                    break;

                case '!':
                    if (record.Length > 2)
                    {
                        changes.Add(new FileChange
                        {
                            Path = record[2..],
                            Area = ChangeArea.Ignored,
                            Kind = ChangeKind.Ignored,
                            StatusCode = "!!",
                        });
                    }
                    break;
            }
        }

        // The staged and unstaged counts count entries, not files: a record with code "MM" adds
        // one to each.
        return new PorcelainStatus
        {
            HeadCommitId = headCommitId,
            Branch = branch,
            Upstream = upstream,
            Ahead = ahead,
            Behind = behind,
            HasAheadBehind = hasAheadBehind,
            IsUnborn = unborn,
            IsDetached = detached,
            StashCount = stashCount,
            Changes = changes.ToImmutable(),
            StagedCount = staged,
            UnstagedCount = unstaged,
            UntrackedCount = untracked,
            ConflictCount = conflicts,
        };
    }

    /// <summary>
    /// Splits into at most three parts so the value keeps its inner spaces, e.g. "# branch.ab +2
    /// -1" becomes "#", "branch.ab", "+2 -1". Unknown header keys are ignored.
    /// </summary>
    private static void ParseHeader(
        string record,
        ref string? headCommitId,
        ref string? branch,
        ref string? upstream,
        ref int ahead,
        ref int behind,
        ref bool hasAheadBehind,
        ref bool unborn,
        ref bool detached,
        ref int? stashCount)
    {
        string[] parts = record.Split(' ', 3);
        if (parts.Length < 3)
        {
            // Headers without values: only `# stash` is meaningful.
            if (parts.Length == 2 && parts[1] == "stash")
            {
                // A bare "# stash" with no value is read as zero stash entries.
                stashCount = 0;
            }
            return;
        }

        switch (parts[1])
        {
            case "branch.oid":
                // "(initial)" marks an unborn branch and leaves headCommitId null.
                if (parts[2] == "(initial)")
                {
                    unborn = true;
                }
                else
                {
                    headCommitId = parts[2];
                }
                break;

            case "branch.head":
                if (parts[2] == "(detached)")
                {
                    // In detached state branch stays null; only the flag records it.
                    detached = true;
                }
                else
                {
                    branch = parts[2];
                }
                break;

            case "branch.upstream":
                upstream = parts[2];
                break;

            case "branch.ab":
                // Format: "+<ahead> -<behind>"
                foreach (string token in parts[2].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    // A token needs a sign and at least one digit; shorter tokens are skipped.
                    if (token.Length < 2)
                    {
                        continue;
                    }
                    char sign = token[0];
                    // Example: "+3" gives sign '+' and magnitude 3. hasAheadBehind is set only
                    // when a token parses, so "+0 -0" still counts as present, unlike a missing
                    // header.
                    if (!int.TryParse(token[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int magnitude))
                    {
                        continue;
                    }
                    if (sign == '+')
                    {
                        ahead = magnitude;
                        hasAheadBehind = true;
                    }
                    else if (sign == '-')
                    {
                        behind = magnitude;
                        hasAheadBehind = true;
                    }
                }
                break;

            case "stash":
                // A non-numeric value leaves stashCount as it was.
                if (int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int entries))
                {
                    stashCount = entries;
                }
                break;
        }
    }

    /// <summary>
    /// Only the first character is checked; any other first character, or an empty field, is not a
    /// submodule.
    /// </summary>
    private static bool IsSubmodule(string submoduleField) => submoduleField.Length > 0 && submoduleField[0] == 'S';

    /// <summary>
    /// Codes outside the table map to Unknown. The caller never passes '.', because it filters that
    /// out first.
    /// </summary>
    private static ChangeKind MapKind(char code)
    {
        return code switch
        {
            'M' => ChangeKind.Modified,
            'A' => ChangeKind.Added,
            'D' => ChangeKind.Deleted,
            'R' => ChangeKind.Renamed,
            'C' => ChangeKind.Copied,
            'T' => ChangeKind.TypeChanged,
            'U' => ChangeKind.Unmerged,
            '?' => ChangeKind.Untracked,
            '!' => ChangeKind.Ignored,
            _ => ChangeKind.Unknown,
        };
    }

    // 1 <XY> <sub> <mH> <mI> <mW> <hH> <hI> <path>
    private static void ParseOrdinary(string record, ref ImmutableArray<FileChange>.Builder changes, ref int staged, ref int unstaged)
    {
        // Limiting the split to nine parts keeps spaces in the last field. Example: "1 .M N...
        // 100644 100644 100644 h1 h2 my file.txt" gives path "my file.txt". Records with fewer
        // parts are dropped without counting.
        string[] parts = record.Split(' ', 9);
        if (parts.Length < 9)
        {
            return; // Malformed ordinary record — skip.
        }

        string xy = parts[1];
        string submoduleField = parts[2];
        string headMode = parts[3];
        string indexMode = parts[4];
        string workTreeMode = parts[5];
        string path = parts[8];

        AppendStagedAndUnstaged(xy, path, originalPath: null, similarity: null, submoduleField, headMode, indexMode, workTreeMode, ref changes, ref staged, ref unstaged);
    }

    // 2 <XY> <sub> <mH> <mI> <mW> <hH> <iH> <Xscore> <path>
    private static void ParseRenameCopy(string record, string originalPath, ref ImmutableArray<FileChange>.Builder changes, ref int staged, ref int unstaged)
    {
        // Same idea with ten parts, because the score field sits before the path.
        string[] parts = record.Split(' ', 10);
        if (parts.Length < 10)
        {
            return;
        }

        string xy = parts[1];
        string submoduleField = parts[2];
        string headMode = parts[3];
        string indexMode = parts[4];
        string workTreeMode = parts[5];
        string scoreField = parts[8];
        string path = parts[9];

        int? similarity = null;
        // A score field such as "R100" gives similarity 100. A one-character or non-numeric field
        // leaves it null.
        if (scoreField.Length > 1 && int.TryParse(scoreField[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int score))
        {
            similarity = score;
        }

        // An empty original path, from a rename record at the end of the output, becomes null.
        string? originalField = originalPath.Length == 0 ? null : originalPath;
        AppendStagedAndUnstaged(xy, path, originalField, similarity, submoduleField, headMode, indexMode, workTreeMode, ref changes, ref staged, ref unstaged);
    }

    // u <XY> <sub> <m1> <m2> <m3> <mW> <h1> <h2> <h3> <path>
    private static void ParseConflict(string record, ref ImmutableArray<FileChange>.Builder changes, ref int conflicts)
    {
        // Eleven parts, because a conflict record carries three stage modes and three hashes
        // before the path.
        string[] parts = record.Split(' ', 11);
        if (parts.Length < 11)
        {
            return;
        }

        string xy = parts[1];
        string submoduleField = parts[2];
        string path = parts[10];

        // Each conflict record yields exactly one Conflicted entry. It never touches the staged or
        // unstaged counts.
        changes.Add(new FileChange
        {
            Path = path,
            Area = ChangeArea.Conflicted,
            Kind = ChangeKind.Unmerged,
            StatusCode = xy,
            IsSubmodule = IsSubmodule(submoduleField),
            ConflictDescription = DescribeConflict(xy),
        });
        conflicts++;
    }

    /// <summary>
    /// Any two-letter code not listed, or a malformed one, falls back to "unmerged".
    /// </summary>
    internal static string DescribeConflict(string xy) => xy switch
    {
        "DD" => "both deleted",
        "AU" => "added by us",
        "UD" => "deleted by them",
        "UA" => "added by them",
        "DU" => "deleted by us",
        "AA" => "both added",
        "UU" => "both modified",
        _ => "unmerged",
    };

    /// <summary>
    /// The first code character is the index side and the second the worktree side; '.' means no
    /// change on that side.
    /// </summary>
    private static void AppendStagedAndUnstaged(
        string xy,
        string path,
        string? originalPath,
        int? similarity,
        string submoduleField,
        string headMode,
        string indexMode,
        string workTreeMode,
        ref ImmutableArray<FileChange>.Builder changes,
        ref int staged,
        ref int unstaged)
    {
        // A short code is padded with '.', so an empty XY adds nothing.
        char indexCode = xy.Length > 0 ? xy[0] : '.';
        char workTreeCode = xy.Length > 1 ? xy[1] : '.';
        bool isSubmodule = IsSubmodule(submoduleField);

        if (indexCode != '.')
        {
            // Only the staged entry carries the similarity score.
            changes.Add(new FileChange
            {
                Path = path,
                OriginalPath = originalPath,
                Area = ChangeArea.Staged,
                Kind = MapKind(indexCode),
                SimilarityScore = similarity,
                StatusCode = xy,
                IsSubmodule = isSubmodule,
                HeadMode = headMode,
                IndexMode = indexMode,
                WorkTreeMode = workTreeMode,
            });
            staged++;
        }

        if (workTreeCode != '.')
        {
            // Example "RM": the staged entry is Renamed with its original path, and the unstaged
            // entry is Modified with OriginalPath null. For "MM", both entries keep the original
            // path, which for ordinary records is null anyway.
            changes.Add(new FileChange
            {
                Path = path,
                OriginalPath = indexCode is 'C' or 'R' ? null : originalPath,
                Area = ChangeArea.Unstaged,
                Kind = MapKind(workTreeCode),
                StatusCode = xy,
                IsSubmodule = isSubmodule,
                HeadMode = headMode,
                IndexMode = indexMode,
                WorkTreeMode = workTreeMode,
            });
            unstaged++;
        }
    }
}
