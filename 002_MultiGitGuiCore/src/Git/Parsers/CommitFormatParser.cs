namespace MultiGitGui.Core.Git.Parsers;

using System.Collections.Immutable;
using System.Globalization;
using MultiGitGui.Core.Models;

/// <summary>
/// Parses the record-per-commit output of
/// <c>git log -z</c> with <see cref="Format"/>.
///
/// Field separator is <c>%x1f</c> (unit separator), record terminator is
/// <c>%x00</c>. Both are control bytes git never produces in commit subjects,
/// bodies, or author names, so field boundaries are unambiguous.
///
/// Pure: no process, no clock, no filesystem.
/// </summary>
public static class CommitFormatParser
{
    /// <summary>Fields separated by U+001F (unit separator).</summary>
    private const char UnitSeparator = '\u001F';

    /// <summary>
    /// <c>--pretty=format:</c> value in field order:
    /// <c>%H</c> id, <c>%P</c> parents, <c>%an</c>/<c>%ae</c> author name and mail,
    /// <c>%aI</c> author date ISO-8601, <c>%cn</c>/<c>%ce</c> committer, <c>%cI</c>
    /// committer date, <c>%D</c> refs, <c>%s</c> subject, <c>%b</c> body.
    /// </summary>
    public const string Format =
        "%H%x1f%P%x1f%an%x1f%ae%x1f%aI%x1f%cn%x1f%ce%x1f%cI%x1f%D%x1f%s%x1f%b%x00";

    /// <summary>
    /// Parses <paramref name="output"/> into one <see cref="CommitInfo"/> per
    /// record. Malformed records are skipped, not thrown; a malformed record
    /// NEVER takes down its siblings.
    /// </summary>
    public static ImmutableArray<CommitInfo> Parse(string output, string? repositoryPath = null, string? repositoryName = null)
    {
        var builder = ImmutableArray.CreateBuilder<CommitInfo>();

        // Splitting on NUL leaves an empty last piece after the final terminator; ParseRecord
        // returns null for it.
        foreach (var record in output.Split('\0'))
        {
            var info = ParseRecord(record, repositoryPath, repositoryName);
            if (info is not null)
            {
                builder.Add(info);
            }
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Parses the first well-formed record of <paramref name="output"/> (same
    /// <see cref="Format"/>). Returns null when nothing parseable is there.
    /// </summary>
    public static CommitInfo? ParseSingle(string output, string? repositoryPath = null, string? repositoryName = null)
    {
        CommitInfo? result = null;

        // Returns the first record that parses; earlier malformed records are passed over.
        foreach (var record in output.Split('\0'))
        {
            var info = ParseRecord(record, repositoryPath, repositoryName);
            if (info is not null)
            {
                result = info;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns null when the record lacks enough unit-separated fields, has an
    /// empty id or an unparseable author date. Empty optional fields are legal
    /// and map to null.
    /// </summary>
    private static CommitInfo? ParseRecord(string record, string? repositoryPath, string? repositoryName)
    {
        // Line breaks left between records are not part of the next one.
        var normalised = record.TrimStart('\n', '\r');
        if (normalised.Length == 0)
        {
            return null;
        }

        // The count of 11 keeps any further separator inside the body rather than splitting it
        // off.
        var fields = normalised.Split(UnitSeparator, 11);
        // Id and author date are the only required fields; anything else may be empty.
        if (fields.Length < 11 || fields[0].Length == 0)
        {
            return null;
        }

        var authorWhen = ParseIso(fields[4]);
        if (authorWhen is null)
        {
            return null;
        }

        return new CommitInfo
        {
            Id = fields[0],
            ParentIds = fields[1].Split(' ', StringSplitOptions.RemoveEmptyEntries).ToImmutableArray(),
            AuthorName = fields[2],
            AuthorEmail = fields[3].Length == 0 ? null : fields[3],
            AuthorWhen = authorWhen.Value,
            CommitterName = fields[5].Length == 0 ? null : fields[5],
            CommitterEmail = fields[6].Length == 0 ? null : fields[6],
            CommitterWhen = ParseIso(fields[7]),
            Refs = ParseRefs(fields[8]),
            Summary = fields[9],
            Body = fields[10].TrimEnd('\n', '\r') is { Length: > 0 } body ? body : null,
            RepositoryPath = repositoryPath,
            RepositoryName = repositoryName,
        };
    }

    /// <summary>
    /// Parses <c>%D</c> decorations: comma-separated names. <c>HEAD -&gt; branch</c>
    /// yields both HEAD and the branch, and the <c>tag: </c> prefix is stripped.
    /// </summary>
    internal static ImmutableArray<string> ParseRefs(string decoration)
    {
        if (decoration.Length == 0)
        {
            return [];
        }

        var refs = ImmutableArray.CreateBuilder<string>();

        // "HEAD -> main, tag: v1.0, origin/main" yields HEAD, main, v1.0, origin/main.
        foreach (var raw in decoration.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var name = raw;

            // "HEAD -> main": keep HEAD and the branch it points at.
            var arrow = name.IndexOf("-> ", StringComparison.Ordinal);
            if (arrow >= 0)
            {
                // Order kept: HEAD comes before the branch it points at.
                refs.Add(name[..arrow].Trim()); // "HEAD" — informational
                name = name[(arrow + 3)..].Trim();
            }

            // Tags arrive as "tag: v1.0"; keep the bare name.
            if (name.StartsWith("tag: ", StringComparison.Ordinal))
            {
                name = name["tag: ".Length..].Trim();
            }

            // A "tag: " entry with nothing after it is dropped.
            if (name.Length > 0)
            {
                refs.Add(name);
            }
        }

        return refs.ToImmutable();
    }

    private static DateTimeOffset? ParseIso(string value) =>
        DateTimeOffset.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
}
