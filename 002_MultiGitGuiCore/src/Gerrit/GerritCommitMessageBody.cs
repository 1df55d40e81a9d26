/*
 * Reduces a commit message to its body. Extract normalizes line endings, treats the first line as
 * the subject, then scans backward from the last non-blank line to find where the trailing trailer
 * stanza starts. FromChange passes it the message of a change's current revision.
 */
using System.Text.RegularExpressions;

namespace MultiGitGui.Core.Gerrit;

/// <summary>
/// Derives the commit-message body: the subject line and the final contiguous trailer/footer
/// stanza (any <c>Key: value</c> lines, their continuation lines and blank lines between them)
/// are left out.
/// </summary>
public static partial class GerritCommitMessageBody
{
    [GeneratedRegex(@"^[A-Za-z0-9-]+:(?:\s+\S.*|\s*)$", RegexOptions.CultureInvariant)]
    private static partial Regex TrailerLine();

    public static string Extract(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        var lines = message.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        if (lines.Length <= 1)
        {
            return string.Empty;
        }

        var bodyEnd = lines.Length - 1;
        while (bodyEnd >= 1 && string.IsNullOrWhiteSpace(lines[bodyEnd]))
        {
            bodyEnd--;
        }

        var footerStart = bodyEnd + 1;
        var index = bodyEnd;
        // A trailer line starts or extends the run; continuation and blank lines count only once
        // the run has begun below them. Example: subject, blank, "Body text", blank, "Change-Id:
        // I1" stops at index 2 with footerStart 3, returning "Body text".
        while (index >= 1)
        {
            var line = lines[index];
            var inTrailerRun = footerStart <= bodyEnd;
            if (IsTrailer(line) || (inTrailerRun && IsContinuation(line)))
            {
                footerStart = index;
                index--;
                continue;
            }

            if (inTrailerRun && string.IsNullOrWhiteSpace(line))
            {
                footerStart = index;
                index--;
                continue;
            }

            break;
        }

        // Nothing lies between the subject and the trailers.
        if (footerStart <= 1)
        {
            return string.Empty;
        }

        return string.Join('\n', lines[1..footerStart]).Trim();
    }

    public static string FromChange(GerritChangeInfo? change)
    {
        if (change?.CurrentRevision is null
            || change.Revisions is null
            || !change.Revisions.TryGetValue(change.CurrentRevision, out var revision))
        {
            return string.Empty;
        }

        return Extract(revision.Commit?.Message);
    }

    private static bool IsTrailer(string line) => TrailerLine().IsMatch(line);

    private static bool IsContinuation(string line)
        => line.Length > 0 && char.IsWhiteSpace(line[0]) && !string.IsNullOrWhiteSpace(line);
}
