using System.Text;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Builds the patch text and <c>git apply</c> arguments for staging, unstaging and discarding
/// whole hunks or single lines of one parsed file diff.
/// </summary>
public static class PatchBuilder
{
    /// <summary>Where the patch is applied: the index (<c>--cached</c>) or the working tree.</summary>
    public enum ApplyTarget
    {
        Index,
        WorkingTree
    }

    /// <summary>Forward applies the change; Reverse takes it back out (<c>--reverse</c>).</summary>
    public enum ApplyDirection
    {
        Forward,
        Reverse
    }

    /// <summary>
    /// The file's header followed by the given hunks as git printed them.
    /// </summary>
    public static string BuildPatch(DiffFile file, IReadOnlyList<DiffHunk> hunks)
    {
        var builder = new StringBuilder();
        AppendHeader(builder, file);
        foreach (var hunk in hunks)
        {
            builder.Append(hunk.Header).Append('\n');
            foreach (var line in hunk.Lines)
            {
                AppendLine(builder, line.Kind, line.Text);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// A one-hunk patch that carries only the changes on <paramref name="lineIndexes"/> (indexes
    /// into <see cref="DiffHunk.Lines"/>). Unselected lines become context where the target
    /// already holds them and are left out where it does not, which depends on the direction.
    /// Returns <c>null</c> when no selected line is a change.
    /// </summary>
    public static string? BuildPartialPatch(DiffFile file, DiffHunk hunk, ISet<int> lineIndexes, ApplyDirection direction)
    {
        var body = new StringBuilder();
        var oldCount = 0;
        var newCount = 0;
        var changes = 0;
        // Whether the line before a "\ No newline" marker made it into the patch.
        var previousKept = false;
        for (var index = 0; index < hunk.Lines.Length; index++)
        {
            var line = hunk.Lines[index];
            var selected = lineIndexes.Contains(index);
            // Null marks a line that is left out of the patch.
            DiffLineKind? kind = line.Kind;
            switch (line.Kind)
            {
                case DiffLineKind.Added when !selected:
                    // Forward: the target lacks the line, so it is dropped. Reverse: the target
                    // has it, so it stays as context.
                    kind = direction == ApplyDirection.Forward ? null : DiffLineKind.Context;
                    break;
                case DiffLineKind.Removed when !selected:
                    kind = direction == ApplyDirection.Forward ? DiffLineKind.Context : null;
                    break;
                case DiffLineKind.NoNewline:
                    if (previousKept)
                    {
                        AppendLine(body, line.Kind, line.Text);
                    }

                    continue;
            }

            previousKept = kind is not null;
            switch (kind)
            {
                case DiffLineKind.Context:
                    oldCount++;
                    newCount++;
                    break;
                case DiffLineKind.Added:
                    newCount++;
                    changes++;
                    break;
                case DiffLineKind.Removed:
                    oldCount++;
                    changes++;
                    break;
                default:
                    continue;
            }

            AppendLine(body, kind.Value, line.Text);
        }

        if (changes == 0)
        {
            return null;
        }

        var builder = new StringBuilder();
        AppendHeader(builder, file);
        builder.Append("@@ -").Append(hunk.OldStart).Append(',').Append(oldCount)
            .Append(" +").Append(hunk.NewStart).Append(',').Append(newCount).Append(" @@");
        if (hunk.Section is { Length: > 0 } section)
        {
            builder.Append(' ').Append(section);
        }

        builder.Append('\n').Append(body);
        return builder.ToString();
    }

    /// <summary>
    /// <c>git apply</c> reading the patch from standard input, against the index or the working
    /// tree, forward or reversed.
    /// </summary>
    public static IReadOnlyList<string> BuildApplyArguments(ApplyTarget target, ApplyDirection direction)
    {
        var arguments = new List<string> { "apply", "--whitespace=nowarn" };
        if (target == ApplyTarget.Index)
        {
            arguments.Add("--cached");
        }

        if (direction == ApplyDirection.Reverse)
        {
            arguments.Add("--reverse");
        }

        arguments.Add("-");
        return arguments;
    }

    /// <summary>
    /// The header lines git printed for the file, up to and including <c>+++</c>; a file built
    /// without them gets a plain <c>diff --git</c>/<c>---</c>/<c>+++</c> header.
    /// </summary>
    private static void AppendHeader(StringBuilder builder, DiffFile file)
    {
        if (file.RawHeaderLines.Length > 0)
        {
            foreach (var line in file.RawHeaderLines)
            {
                builder.Append(line).Append('\n');
            }

            return;
        }

        var oldPath = file.OldPath ?? file.Path;
        builder.Append("diff --git a/").Append(oldPath).Append(" b/").Append(file.Path).Append('\n');
        builder.Append(file.Kind == ChangeKind.Added ? "--- /dev/null" : "--- a/" + oldPath).Append('\n');
        builder.Append(file.Kind == ChangeKind.Deleted ? "+++ /dev/null" : "+++ b/" + file.Path).Append('\n');
    }

    private static void AppendLine(StringBuilder builder, DiffLineKind kind, string text)
    {
        switch (kind)
        {
            case DiffLineKind.Context:
                builder.Append(' ').Append(text);
                break;
            case DiffLineKind.Added:
                builder.Append('+').Append(text);
                break;
            case DiffLineKind.Removed:
                builder.Append('-').Append(text);
                break;
            case DiffLineKind.NoNewline:
                builder.Append("\\ ").Append(text);
                break;
            default:
                return;
        }

        builder.Append('\n');
    }
}
