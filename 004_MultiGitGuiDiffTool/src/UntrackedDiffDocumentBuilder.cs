/*
 * Writes a new-file patch by hand together with the matching parsed model, so the raw text and the
 * hunk list describe the same added lines.
 */
using System.Collections.Immutable;
using System.Text;
using MultiGitGui.Core.Models;

namespace MultiGitGui.DiffTool;

/// <summary>Builds the diff of an untracked file, which git does not diff: every line is an addition.</summary>
internal static class UntrackedDiffDocumentBuilder
{
    public static DiffDocument Build(string relativePath, string text)
    {
        var gitPath = relativePath.Replace('\\', '/');
        // A trailing newline ends the last line rather than starting an empty one.
        var lines = text.Length == 0 ? [] : text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        // Example: "a\r\nb\n" becomes ["a", "b"] and "@@ -0,0 +1,2 @@". All trailing newlines are
        // trimmed, so trailing blank lines are dropped; a lone \r stays in its line.
        var header = $"@@ -0,0 +1,{lines.Length} @@";
        var patch = new StringBuilder()
            .Append("diff --git a/").Append(gitPath).Append(" b/").Append(gitPath).Append('\n')
            .Append("new file mode 100644\n--- /dev/null\n+++ b/").Append(gitPath).Append('\n');
        var hunks = ImmutableArray<DiffHunk>.Empty;
        // Empty text gives no hunk, and the patch holds only the file headers.
        if (lines.Length > 0)
        {
            patch.Append(header).Append('\n');
            foreach (var line in lines)
                patch.Append('+').Append(line).Append('\n');
            hunks = [new DiffHunk
            {
                // Old start and count of 0 match the -0,0 in the header; new line numbers run from
                // 1.
                OldStart = 0,
                OldCount = 0,
                NewStart = 1,
                NewCount = lines.Length,
                Header = header,
                Lines = [.. lines.Select((line, i) => new DiffLine { Kind = DiffLineKind.Added, Text = line, NewLineNumber = i + 1 })],
            }];
        }

        return new DiffDocument
        {
            Files = [new DiffFile { Path = gitPath, Kind = ChangeKind.Added, NewMode = "100644", Hunks = hunks }],
            RawPatch = patch.ToString(),
        };
    }
}
