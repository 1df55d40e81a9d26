/*
 * Parses git diff text into a DiffDocument of files, hunks and lines. Parse splits the patch on
 * '\n' and scans for "diff --git", "diff --cc" or "diff --combined" headers. It hands each one to
 * ParseFile, which reads the metadata lines and then the hunks through ParseHunk; all of them
 * advance one shared line index by ref. File paths start from ParseHeaderPaths and are replaced by
 * later rename, copy and ---/+++ lines. Unquote decodes C-quoted paths, gathering octal byte
 * escapes into UTF-8 text. Combined diffs get a notice and no hunks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git.Parsers;

/// <summary>
/// Parses the unified diff format produced by:
/// <para><c>git diff --no-ext-diff --no-color --src-prefix=a/ --dst-prefix=b/ -U&lt;n&gt;</c></para>
/// Paths may be C-quoted (spaces, tabs, newlines, non-ASCII); mode lines are
/// captured per file.
/// </summary>
public static partial class UnifiedDiffParser
{
    /// <summary>Config overrides appended before every git invocation.</summary>
    public static IReadOnlyList<string> RequiredConfigOverrides { get; } = new[]
    {
        "core.quotepath=false",
        "diff.noprefix=false",
        "diff.mnemonicPrefix=false",
        "diff.external=",
    };

    /// <summary>Required diff arguments: stable prefixes, no color, no external renderers.</summary>
    public static IReadOnlyList<string> RequiredArguments { get; } = new[]
    {
        "--no-ext-diff",
        "--no-color",
        "--src-prefix=a/",
        "--dst-prefix=b/",
    };

    /// <summary>
    /// Line counts are optional in the header: "@@ -5 +5,2 @@" matches with no oldCount group.
    /// Everything after the second "@@" is captured as the section text.
    /// </summary>
    [GeneratedRegex(@"^@@ -(?<oldStart>\d+)(?:,(?<oldCount>\d+))? \+(?<newStart>\d+)(?:,(?<newCount>\d+))? @@(?<section>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex HunkHeaderPattern();

    /// <summary>
    /// A null or empty patch returns DiffDocument.Empty. Lines before the first diff header, such
    /// as commit text, are skipped.
    /// </summary>
    public static DiffDocument Parse(string patch)
    {
        if (string.IsNullOrEmpty(patch))
        {
            return DiffDocument.Empty;
        }

        // Only '\n' ends a line, so for CRLF input each line keeps its trailing '\r'.
        List<string> lines = SplitLines(patch);
        ImmutableArray<DiffFile>.Builder files = ImmutableArray.CreateBuilder<DiffFile>();

        int index = 0;
        while (index < lines.Count)
        {
            string current = lines[index];
            if (!current.StartsWith("diff --git ", StringComparison.Ordinal)
                && !current.StartsWith("diff --cc ", StringComparison.Ordinal)
                && !current.StartsWith("diff --combined ", StringComparison.Ordinal))
            {
                index++;
                continue;
            }

            // ParseFile leaves the index on the next file's header or at the end, so the loop
            // picks up from there.
            files.Add(ParseFile(lines, ref index));
        }

        return new DiffDocument
        {
            Files = files.ToImmutable(),
            RawPatch = patch,
        };
    }

    private static DiffFile ParseFile(List<string> lines, ref int index)
    {
        string headerLine = lines[index];
        // Any header other than "diff --git", i.e. --cc or --combined, counts as combined.
        bool combined = !headerLine.StartsWith("diff --git ", StringComparison.Ordinal);
        index++;

        ImmutableArray<string>.Builder headerLines = ImmutableArray.CreateBuilder<string>();
        headerLines.Add(headerLine);

        (string? oldPath, string? newPath) = ParseHeaderPaths(headerLine);

        // Start from the header-line paths; the metadata lines below overwrite them.
        string? resolvedOldPath = oldPath;
        string? resolvedNewPath = newPath;

        string? oldMode = null;
        string? newMode = null;
        ChangeKind kind = ChangeKind.Modified;
        bool isBinary = false;
        string? notice = null;

        while (index < lines.Count)
        {
            string line = lines[index];
            // Every line before the first hunk or the next diff header is kept in RawHeaderLines,
            // whether it is recognized or not.
            if (line.StartsWith("@@", StringComparison.Ordinal) || line.StartsWith("diff --", StringComparison.Ordinal))
            {
                break;
            }

            headerLines.Add(line);
            index++;

            if (line.StartsWith("old mode ", StringComparison.Ordinal))
            {
                oldMode = line["old mode ".Length..].Trim();
            }
            else if (line.StartsWith("new mode ", StringComparison.Ordinal))
            {
                newMode = line["new mode ".Length..].Trim();
            }
            else if (line.StartsWith("new file mode ", StringComparison.Ordinal))
            {
                kind = ChangeKind.Added;
                newMode = line["new file mode ".Length..].Trim();
                // For a new file, the old path is cleared.
                resolvedOldPath = null;
            }
            else if (line.StartsWith("deleted file mode ", StringComparison.Ordinal))
            {
                kind = ChangeKind.Deleted;
                oldMode = line["deleted file mode ".Length..].Trim();
                // "+++ /dev/null" usually follows and resets this to null; Path then falls back to
                // resolvedOldPath, which names the same file.
                resolvedNewPath = oldPath;
            }
            else if (line.StartsWith("rename from ", StringComparison.Ordinal))
            {
                kind = ChangeKind.Renamed;
                resolvedOldPath = Unquote(line["rename from ".Length..]);
            }
            else if (line.StartsWith("rename to ", StringComparison.Ordinal))
            {
                kind = ChangeKind.Renamed;
                resolvedNewPath = Unquote(line["rename to ".Length..]);
            }
            else if (line.StartsWith("copy from ", StringComparison.Ordinal))
            {
                kind = ChangeKind.Copied;
                resolvedOldPath = Unquote(line["copy from ".Length..]);
            }
            else if (line.StartsWith("copy to ", StringComparison.Ordinal))
            {
                kind = ChangeKind.Copied;
                resolvedNewPath = Unquote(line["copy to ".Length..]);
            }
            else if (line.StartsWith("--- ", StringComparison.Ordinal))
            {
                string value = line[4..];
                // Unquote runs before StripPrefix because a quoted value such as "\"a/x y\""
                // begins with a quote, not "a/".
                resolvedOldPath = value == "/dev/null" ? null : StripPrefix(Unquote(value));
            }
            else if (line.StartsWith("+++ ", StringComparison.Ordinal))
            {
                string value = line[4..];
                resolvedNewPath = value == "/dev/null" ? null : StripPrefix(Unquote(value));
            }
            else if (line.StartsWith("Binary files ", StringComparison.Ordinal)
                     || line.StartsWith("GIT binary patch", StringComparison.Ordinal)
                     || line.StartsWith("Files ", StringComparison.Ordinal))
            {
                // The notice keeps the raw marker line as text.
                isBinary = true;
                notice = line;
            }
            else if (line.StartsWith("index ", StringComparison.Ordinal))
            {
                // "index <old>..<new>[ <mode>]"
                string[] fields = line.Split(' ');
                // Example: "index 1a2b..3c4d 100644" ends in a six-digit field, which fills both
                // modes. The ??= lets explicit mode lines win whether they come before or after,
                // since those lines assign directly.
                string? maybeMode = fields.LastOrDefault();
                if (maybeMode is { Length: 6 } && maybeMode.All(char.IsAsciiDigit))
                {
                    oldMode ??= maybeMode;
                    newMode ??= maybeMode;
                }
            }
        }

        ImmutableArray<DiffHunk>.Builder hunks = ImmutableArray.CreateBuilder<DiffHunk>();

        if (combined)
        {
            // Combined merge diffs have no safe single-file hunk representation
            // without parent selection, so we surface a notice and skip them.
            notice ??= "Combined merge diffs are shown per parent; select a parent to see a normal diff.";
            // Combined files consume everything up to the next "diff --" line, so their body is
            // never read as hunks.
            SkipToNextFile(lines, ref index);
        }
        else
        {
            // ParseHunk always advances the index, even for a header that does not match, so this
            // loop cannot stall.
            while (index < lines.Count && lines[index].StartsWith("@@", StringComparison.Ordinal))
            {
                DiffHunk? hunk = ParseHunk(lines, ref index);
                if (hunk is not null)
                {
                    hunks.Add(hunk);
                }
            }
        }

        return new DiffFile
        {
            Path = resolvedNewPath ?? resolvedOldPath ?? newPath ?? oldPath ?? string.Empty,
            OldPath = resolvedOldPath,
            Kind = kind,
            IsBinary = isBinary,
            OldMode = oldMode,
            NewMode = newMode,
            RawHeaderLines = headerLines.ToImmutable(),
            Hunks = hunks.ToImmutable(),
            Notice = notice,
        };
    }

    private static void SkipToNextFile(List<string> lines, ref int index)
    {
        while (index < lines.Count && !lines[index].StartsWith("diff --", StringComparison.Ordinal))
        {
            index++;
        }
    }

    /// <summary>
    /// Tracks old and new line numbers from the header starts: context lines advance both, '+'
    /// lines only the new, '-' lines only the old, and '\' lines neither.
    /// </summary>
    private static DiffHunk? ParseHunk(List<string> lines, ref int index)
    {
        string header = lines[index];
        Match match = HunkHeaderPattern().Match(header);
        if (!match.Success)
        {
            // A header the regex rejects is consumed and yields null, which the caller drops.
            index++;
            return null;
        }

        index++;

        int oldStart = ParseInt(match.Groups["oldStart"].Value);
        // A missing count defaults to 1, e.g. "@@ -5 +5,2 @@" gives oldCount 1 and newCount 2.
        int oldCount = match.Groups["oldCount"].Success ? ParseInt(match.Groups["oldCount"].Value) : 1;
        int newStart = ParseInt(match.Groups["newStart"].Value);
        int newCount = match.Groups["newCount"].Success ? ParseInt(match.Groups["newCount"].Value) : 1;
        string section = match.Groups["section"].Value.Trim();

        ImmutableArray<DiffLine>.Builder hunkLines = ImmutableArray.CreateBuilder<DiffLine>();
        int oldLine = oldStart;
        int newLine = newStart;

        while (index < lines.Count)
        {
            string line = lines[index];
            // SplitLines adds no empty element after a final newline, so this branch only sees
            // empty lines between other lines.
            if (line.Length == 0)
            {
                // A bare empty line still inside the hunk body is a context
                // line whose leading space was trimmed.
                hunkLines.Add(new DiffLine
                {
                    Kind = DiffLineKind.Context,
                    Text = string.Empty,
                    OldLineNumber = oldLine++,
                    NewLineNumber = newLine++,
                });
                index++;
                continue;
            }

            if (line.StartsWith("@@", StringComparison.Ordinal) || line.StartsWith("diff --", StringComparison.Ordinal))
            {
                break;
            }

            char marker = line[0];
            switch (marker)
            {
                case ' ':
                    hunkLines.Add(new DiffLine
                    {
                        Kind = DiffLineKind.Context,
                        Text = line[1..],
                        OldLineNumber = oldLine++,
                        NewLineNumber = newLine++,
                    });
                    break;

                case '+':
                    hunkLines.Add(new DiffLine
                    {
                        Kind = DiffLineKind.Added,
                        Text = line[1..],
                        NewLineNumber = newLine++,
                    });
                    break;

                case '-':
                    hunkLines.Add(new DiffLine
                    {
                        Kind = DiffLineKind.Removed,
                        Text = line[1..],
                        OldLineNumber = oldLine++,
                    });
                    break;

                case '\\':
                    // For "\ No newline at end of file", slicing from index 2 keeps "No newline at
                    // end of file".
                    hunkLines.Add(new DiffLine
                    {
                        Kind = DiffLineKind.NoNewline,
                        Text = line.Length > 2 ? line[2..] : line,
                    });
                    break;

                // The index is not advanced, so the caller sees this line next. A non-"@@" line
                // also ends ParseFile's hunk loop, and Parse then skips lines until a diff header.
                default:
                    // An unrecognized line ends the hunk.
                    return Finish();
            }

            index++;
        }

        return Finish();

        // The header counts are stored as parsed and are not checked against the lines collected;
        // an empty section becomes null.
        DiffHunk Finish() => new()
        {
            OldStart = oldStart,
            OldCount = oldCount,
            NewStart = newStart,
            NewCount = newCount,
            Section = section.Length == 0 ? null : section,
            Header = header,
            Lines = hunkLines.ToImmutable(),
        };
    }

    /// <summary>
    /// Skips "diff" and the option word by finding two spaces. Example: "diff --git a/x b/x" leaves
    /// rest "a/x b/x". Returns nulls when no split works, and ParseFile then relies on later
    /// metadata lines.
    /// </summary>
    internal static (string? OldPath, string? NewPath) ParseHeaderPaths(string headerLine)
    {
        // diff --git a/<path> b/<path>
        int secondSpace = headerLine.IndexOf(' ', StringComparison.Ordinal);
        int splitStart = secondSpace < 0 ? -1 : headerLine.IndexOf(' ', secondSpace + 1);
        if (splitStart < 0)
        {
            return (null, null);
        }

        string rest = headerLine[(splitStart + 1)..];
        if (rest.StartsWith('"'))
        {
            // Quoted path. git writes quoted pairs either as two quoted
            // strings or as one quoted string followed by an unquoted side.
            // Never split inside quotes.
            (string? quotedOldField, string restAfterQuoted) = SplitQuoted(rest);
            if (quotedOldField is not null)
            {
                string? newField = restAfterQuoted.StartsWith('"')
                    ? SplitQuoted(restAfterQuoted).Token
                    : restAfterQuoted.Trim();

                // When the second quoted token is unterminated, SplitQuoted gives null, and the
                // new path becomes an empty string.
                return (StripPrefix(Unquote(quotedOldField)), StripPrefix(Unquote(newField ?? string.Empty)));
            }
        }

        // Equal-length "a/<path> b/<path>"
        if (rest.Length > 5 && (rest.Length - 5) % 2 == 0)
        {
            int length = (rest.Length - 5) / 2;
            string aToken = rest[..(2 + length)];
            string separator = rest.Substring(2 + length, 3);
            string bToken = rest[(5 + length)..];
            if (aToken.StartsWith("a/", StringComparison.Ordinal)
                && separator == " b/"
                && string.Equals(aToken[2..], bToken, StringComparison.Ordinal))
            {
                return (aToken[2..], bToken);
            }
        }

        // Unquoted, differing lengths — first-occurrence heuristic.
        int bSeparator = rest.IndexOf(" b/", StringComparison.Ordinal);
        // For unquoted pairs of different lengths, the first " b/" is taken as the split, e.g.
        // "a/old b/new" gives "old" and "new".
        if (bSeparator > 0 && rest.StartsWith("a/", StringComparison.Ordinal))
        {
            return (rest.Substring(2, bSeparator - 2), rest[(bSeparator + 3)..]);
        }

        return (null, null);
    }

    /// <summary>
    /// Scans for the closing quote while skipping each backslash and the character after it.
    /// Returns the token with its quotes and the trimmed remainder. Without a leading or closing
    /// quote it returns null and the text unchanged.
    /// </summary>
    private static (string? Token, string Remaining) SplitQuoted(string text)
    {
        if (!text.StartsWith('"'))
        {
            return (null, text);
        }

        for (int i = 1; i < text.Length; i++)
        {
            if (text[i] == '\\')
            {
                i++;
                continue;
            }

            if (text[i] == '"')
            {
                return (text[..(i + 1)], text[(i + 1)..].TrimStart());
            }
        }

        return (null, text);
    }

    /// <summary>
    /// Removes at most one "a/" or "b/" prefix; other paths pass through as they are.
    /// </summary>
    private static string StripPrefix(string path) =>
        path.StartsWith("a/", StringComparison.Ordinal) || path.StartsWith("b/", StringComparison.Ordinal)
            ? path[2..]
            : path;

    /// <summary>Removes C quoting from a path or word.</summary>
    internal static string Unquote(string value)
    {
        // A value not wrapped in quotes is returned trimmed, without any escape processing.
        string trimmed = value.Trim();
        if (trimmed.Length < 2 || trimmed[0] != '"' || trimmed[^1] != '"')
        {
            return trimmed;
        }

        string inner = trimmed[1..^1];
        StringBuilder builder = new(inner.Length);
        // Octal escapes are collected as raw bytes and decoded together, so a multi-byte sequence
        // forms one character: "\303\251" gives bytes 195 and 169, which decode as "é".
        List<byte> pendingBytes = new();

        void FlushBytes()
        {
            if (pendingBytes.Count > 0)
            {
                builder.Append(RawProcessResult.Utf8.GetString([.. pendingBytes]));
                pendingBytes.Clear();
            }
        }

        for (int i = 0; i < inner.Length; i++)
        {
            char c = inner[i];
            if (c != '\\')
            {
                // Pending bytes are flushed before any literal character, which keeps the text in
                // order.
                FlushBytes();
                builder.Append(c);
                continue;
            }

            i++;
            // A lone trailing backslash is dropped.
            if (i >= inner.Length)
            {
                break;
            }

            char escape = inner[i];
            switch (escape)
            {
                case 'n':
                    FlushBytes();
                    builder.Append('\n');
                    break;
                case 't':
                    FlushBytes();
                    builder.Append('\t');
                    break;
                case 'r':
                    FlushBytes();
                    builder.Append('\r');
                    break;
                case 'a':
                    FlushBytes();
                    builder.Append('\a');
                    break;
                case 'b':
                    FlushBytes();
                    builder.Append('\b');
                    break;
                case 'f':
                    FlushBytes();
                    builder.Append('\f');
                    break;
                case 'v':
                    FlushBytes();
                    builder.Append('\v');
                    break;
                case '"':
                    FlushBytes();
                    builder.Append('"');
                    break;
                case '\\':
                    FlushBytes();
                    builder.Append('\\');
                    break;
                default:
                    // An octal escape needs three digits from 0 to 7. Otherwise the escaped
                    // character is kept literally, so "\q" gives "q" and "\8" gives "8".
                    if (char.IsAsciiDigit(escape) && i + 2 < inner.Length)
                    {
                        string octal = inner.Substring(i, 3);
                        if (octal.All(d => d is >= '0' and <= '7'))
                        {
                            pendingBytes.Add(Convert.ToByte(octal, 8));
                            // Together with the loop increment, this consumes all three octal
                            // digits.
                            i += 2;
                            break;
                        }
                    }

                    FlushBytes();
                    builder.Append(escape);
                    break;
            }
        }

        // Bytes still pending at the end, as when the value ends in an octal escape, are decoded
        // here.
        FlushBytes();
        return builder.ToString();
    }

    /// <summary>
    /// "a\nb\n" gives "a" and "b" with no empty last entry, while "a\n\nb" keeps the empty middle
    /// line.
    /// </summary>
    private static List<string> SplitLines(string text)
    {
        List<string> result = new();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                result.Add(text.Substring(start, i - start));
                start = i + 1;
            }
        }

        if (start < text.Length)
        {
            result.Add(text[start..]);
        }

        return result;
    }

    /// <summary>
    /// A failed parse, such as a digit run too large for int, gives 0.
    /// </summary>
    private static int ParseInt(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 0;
}
