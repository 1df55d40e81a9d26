namespace MultiGitGui.Core.Git.Parsers;

using System.Collections.Immutable;
using System.Globalization;
using MultiGitGui.Core.Models;

/// <summary>
/// Parses <c>git blame --line-porcelain</c> output into one
/// <see cref="BlameLine"/> per final-file line, in file order.
///
/// The porcelain format repeats the full header block for every line: a
/// <c>&lt;sha&gt; &lt;orig-line&gt; &lt;final-line&gt; [count]</c> line, the
/// authorship attributes, then a tab-prefixed copy of the line itself. A
/// commit seen earlier is NOT re-attributed in later groups — git emits the
/// attributes again on every line — so each group is self-contained. Unknown
/// attribute keywords are ignored, not rejected, so a newer Git that adds
/// fields keeps parsing.
///
/// Pure and deterministic: no process, no clock.
/// </summary>
public static class BlamePorcelainParser
{
    public static ImmutableArray<BlameLine> Parse(string output)
    {
        var builder = ImmutableArray.CreateBuilder<BlameLine>();

        string? commitId = null;
        var originalLine = 0;
        var finalLine = 0;
        string? authorName = null;
        string? authorEmail = null;
        long? authorTime = null;
        string? authorTimeZone = null;
        string? summary = null;
        string? filename = null;
        var boundary = false;

        // Splitting on '\n' leaves a trailing '\r' on CRLF output, trimmed per line below.
        foreach (var rawLine in output.Split('\n'))
        {
            // Blank lines carry no header or attribute, so skipping them keeps group state intact.
            if (rawLine.Length == 0)
            {
                continue;
            }

            // A tab prefix is the content line — it closes the current group.
            if (rawLine[0] == '\t')
            {
                // A content line with no header before it is dropped rather than attributed to no
                // commit.
                if (commitId is not null)
                {
                    // Content text keeps everything after the single tab, including further
                    // leading tabs or spaces.
                    builder.Add(new BlameLine
                    {
                        LineNumber = finalLine,
                        CommitId = commitId,
                        Text = rawLine[1..].TrimEnd('\r'),
                        AuthorName = authorName,
                        AuthorEmail = CleanMail(authorEmail),
                        AuthorWhen = BuildTimestamp(authorTime, authorTimeZone),
                        Summary = summary,
                        OriginalPath = filename,
                        OriginalLineNumber = originalLine,
                        IsBoundary = boundary,
                    });
                }

                // Every attribute resets here, so no value can leak from one line's group into the
                // next.
                commitId = null;
                authorName = null;
                authorEmail = null;
                authorTime = null;
                authorTimeZone = null;
                summary = null;
                filename = null;
                boundary = false;
                continue;
            }

            var line = rawLine.TrimEnd('\r');

            // Headers are tested before keywords, so an attribute line never becomes a header
            // unless its first token is a 40 or 64 character lowercase hex id.
            if (IsHeaderLine(line, out var id, out var orig, out var final))
            {
                commitId = id;
                originalLine = orig;
                finalLine = final;
                continue;
            }

            // Only the first space separates keyword from value, so author names and summaries
            // keep their inner spaces.
            var space = line.IndexOf(' ', StringComparison.Ordinal);
            var keyword = space < 0 ? line : line[..space];
            // A keyword with no value, such as "boundary", gets an empty value.
            var value = space < 0 ? string.Empty : line[(space + 1) ..];

            switch (keyword)
            {
                case "author":
                    authorName = value;
                    break;
                case "author-mail":
                    authorEmail = value;
                    break;
                case "author-time":
                    // An unparseable author-time becomes null, which later yields a null timestamp
                    // instead of a failure.
                    authorTime = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                        ? seconds
                        : null;
                    break;
                case "author-tz":
                    authorTimeZone = value;
                    break;
                case "summary":
                    summary = value;
                    break;
                case "filename":
                    filename = value;
                    break;
                case "boundary":
                    boundary = true;
                    break;
            }
        }

        return builder.ToImmutable();
    }

    /// <summary>Recognises <c>sha origLine finalLine [count]</c> group headers.</summary>
    private static bool IsHeaderLine(string line, out string commitId, out int originalLine, out int finalLine)
    {
        commitId = string.Empty;
        originalLine = 0;
        finalLine = 0;

        var parts = line.Split(' ');
        // The optional fourth count field is allowed but never read.
        if (parts.Length < 3)
        {
            return false;
        }

        // Uppercase hex is rejected, so only lowercase ids are recognised as headers.
        if (parts[0].Length is not (40 or 64) || !parts[0].All(
                static c => char.IsAsciiHexDigitLower(c)))
        {
            return false;
        }

        if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out originalLine)
            || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out finalLine))
        {
            return false;
        }

        commitId = parts[0];
        return true;
    }

    /// <summary>Strips the angle brackets <c>author-mail</c> wraps the address in.</summary>
    private static string? CleanMail(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        var trimmed = value.Trim();
        if (trimmed.StartsWith('<') && trimmed.EndsWith('>'))
        {
            trimmed = trimmed[1..^1];
        }

        return trimmed.Length > 0 ? trimmed : null;
    }

    private static DateTimeOffset? BuildTimestamp(long? unixSeconds, string? timeZone)
    {
        if (unixSeconds is null)
        {
            return null;
        }

        var utc = DateTimeOffset.FromUnixTimeSeconds(unixSeconds.Value);

        // author-tz is a signed hhmm offset such as "+0200"; missing or
        // malformed falls back to UTC rather than guessing.
        if (string.IsNullOrWhiteSpace(timeZone) || timeZone.Length < 5)
        {
            return utc;
        }

        // Any first character other than '-' is treated as positive.
        var sign = timeZone[0] == '-' ? -1 : 1;
        if (!int.TryParse(timeZone.AsSpan(1, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours)
            || !int.TryParse(timeZone.AsSpan(3, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
        {
            return utc;
        }

        // Sign applies to both parts, so "-0130" gives -1h -30m rather than -1h +30m.
        var offset = new TimeSpan(sign * hours, sign * minutes, 0);
        return utc.ToOffset(offset);
    }
}
