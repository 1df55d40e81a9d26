using System;
using System.IO;

namespace MultiGitGui.Core.Models;

/// <summary>
/// Pure formatting helpers for the +N / −N line-stats readout shown next to changed files
/// in the push-file list, the merge banner, and the diff/metadata view header.
/// </summary>
public static class LineStatsText
{
    private const char MinusSign = '−';

    /// <summary>
    /// Renders a (additions, deletions) pair as the readout the UI ships:
    /// <c>+N −M</c> for text changes, <c>"binary"</c> for binary, an empty string when both
    /// counts are missing, and <c>"?"</c> when only one count is known or a count is negative.
    /// </summary>
    /// <param name="additions">Added line count, or <c>null</c> when unknown.</param>
    /// <param name="deletions">Deleted line count, or <c>null</c> when unknown.</param>
    /// <param name="isBinary">True if <c>git diff --numstat</c> reported binary; renders as "binary".</param>
    public static string Format(int? additions, int? deletions, bool? isBinary)
    {
        // Binary wins over any counts, so a binary row never shows numbers even when numstat
        // supplied them.
        if (isBinary == true) return "binary";
        if (additions is null && deletions is null) return string.Empty;
        // Negative counts come from the -1 "too large" sentinel of CountUntracked, so they render
        // as unknown rather than as a minus figure.
        if (additions is < 0) return FormatUnknown();
        if (deletions is < 0) return FormatUnknown();
        // A half-known pair would read as a real zero on the missing side, so it is shown as
        // unknown instead.
        if (additions is null || deletions is null) return FormatUnknown();
        return $"+{additions} {MinusSign}{deletions}";
    }

    /// <summary>Display-only fallback for paths whose numstat row is missing or unknown.</summary>
    public static string FormatUnknown() => "?";

    /// <summary>
    /// Counts lines in an untracked file by reading it directly. Used for the `??`-status
    /// rows that <c>git diff --numstat</c> doesn't cover. Skips binary files (those with a
    /// NUL byte in the first 8 KB) and files larger than the cap (those return <c>-1</c>).
    /// </summary>
    /// <param name="fullPath">Absolute path of the file on disk.</param>
    /// <param name="maxBytes">Size cap in bytes; default 2,000,000.</param>
    /// <returns>
    /// <c>(linesAdded, isBinary)</c>. Returns <c>(0, false)</c> for a missing or
    /// zero-length file (a normal "no lines" case, not an error).
    /// </returns>
    public static (int LinesAdded, bool IsBinary) CountUntracked(string fullPath, int maxBytes = 2_000_000)
    {
        if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return (0, false);

        var info = new FileInfo(fullPath);
        // The cap is checked before any read, so oversized files cost only a stat call; callers
        // pass -1 into Format, which then shows "?".
        if (info.Length > maxBytes) return (-1, false); // sentinel: too large to count
        if (info.Length == 0) return (0, false);

        // Sniffing at most 8 KB bounds the binary check; a NUL past that point is not detected and
        // the file is counted as text.
        var sniff = (int)Math.Min(info.Length, 8192);
        var buf = new byte[sniff];
        // FileShare.ReadWrite lets the count proceed while an editor or build still holds the file
        // open for writing.
        using (var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            var read = 0;
            while (read < sniff)
            {
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends early.
                var n = fs.Read(buf, read, sniff - read);
                if (n == 0) break;
                read += n;
            }

            for (var i = 0; i < read; i++)
                if (buf[i] == 0) return (0, true); // binary

            // Fast path: file fits entirely in the sniff buffer.
            if (info.Length <= sniff)
            {
                var newlines = 0;
                for (var i = 0; i < read; i++)
                    if (buf[i] == (byte)'\n') newlines++;
                // A final line without a newline still counts: "a\nb" has one newline and gives 2
                // lines, "a\nb\n" gives 2 too.
                if (read > 0 && buf[read - 1] != (byte)'\n') newlines++; // last line without trailing newline
                return (newlines, false);
            }

            // Stream the remainder. We already counted the first `read` bytes; remember the
            // last byte seen so we can apply the "last line without trailing newline" bump.
            var totalNewlines = 0;
            for (var i = 0; i < read; i++)
                if (buf[i] == (byte)'\n') totalNewlines++;

            var fileLength = info.Length;
            var rest = new byte[8192];
            // Seeded from the sniff buffer so the trailing-newline check is still right if the
            // streaming loop reads nothing.
            var lastByte = buf[read - 1];
            long streamOffset = read;
            while (streamOffset < fileLength)
            {
                var toRead = (int)Math.Min(rest.Length, fileLength - streamOffset);
                var n = fs.Read(rest, 0, toRead);
                if (n == 0) break;
                for (var i = 0; i < n; i++)
                    if (rest[i] == (byte)'\n') totalNewlines++;
                lastByte = rest[n - 1];
                streamOffset += n;
            }

            // Same last-line rule as the fast path, applied to the final byte of the whole file.
            if (lastByte != (byte)'\n') totalNewlines++;
            return (totalNewlines, false);
        }
    }
}
