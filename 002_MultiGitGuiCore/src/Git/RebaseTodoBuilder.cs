using System.Text;
using System.Text.RegularExpressions;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Builds Git's interactive-rebase todo file.
/// </summary>
/// <remarks>
/// <para>Message files are returned, not written; the caller writes them to a location of its
/// own choosing.</para>
/// </remarks>
public static class RebaseTodoBuilder
{
    /// <summary>Writes the todo list in Git's file format, oldest-first.</summary>
    public static string Build(IReadOnlyList<RebaseTodoItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        Validate(items);

        var builder = new StringBuilder();
        foreach (var item in items)
        {
            builder.Append(ActionVerb(item.Action));
            builder.Append(' ');
            builder.Append(item.CommitId);
            // The summary is optional and only for display; the verb and SHA before it are enough
            // for each row.
            if (!string.IsNullOrEmpty(item.Summary))
            {
                builder.Append(' ');
                builder.Append(item.Summary);
            }
            // A plain LF ends every row, whatever the platform's newline, so the output is the
            // same everywhere.
            builder.Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// The new commit messages a <c>reword</c> and a <c>squash</c> need, in rebase order.
    /// </summary>
    /// <remarks>
    /// Returned as-is for the caller to write to message files, because this type has no writable
    /// location of its own. A <c>squash</c> message replaces the default combined message, which is
    /// why it is included here and not only <c>reword</c>.
    /// </remarks>
    public static IReadOnlyList<string> BuildMessageFiles(IReadOnlyList<RebaseTodoItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        Validate(items);

        var files = new List<string>();
        foreach (var item in items)
        {
            // Only reword and squash produce a file, so files line up with those rows in rebase
            // order; for example pick, reword, squash, fixup gives two files.
            if (item.Action is RebaseTodoAction.Reword or RebaseTodoAction.Squash)
                files.Add(item.NewMessage!);
        }
        return files;
    }

    private static void Validate(IReadOnlyList<RebaseTodoItem> items)
    {
        if (items.Count > 0)
        {
            RebaseTodoAction first = items[0].Action;
            // Squash and fixup fold into the commit before them, so they cannot come first. An
            // empty list passes this check.
            if (first is RebaseTodoAction.Squash or RebaseTodoAction.Fixup)
            {
                throw new ArgumentException(
                    "The first rebase todo entry cannot be squash or fixup.",
                    nameof(items));
            }
        }

        for (int index = 0; index < items.Count; index++)
        {
            RebaseTodoItem item = items[index];

            // Only full SHAs are accepted; an abbreviated id could match more than one object once
            // the rebase starts rewriting history.
            if (string.IsNullOrWhiteSpace(item.CommitId) || !FullSha.IsMatch(item.CommitId))
            {
                throw new ArgumentException(
                    $"Item {index.ToString(System.Globalization.CultureInfo.InvariantCulture)}: commit id must be a 40-character hex SHA.",
                    nameof(items));
            }

            // A whitespace-only message counts as missing, because BuildMessageFiles would
            // otherwise hand out a blank message.
            if ((item.Action is RebaseTodoAction.Reword or RebaseTodoAction.Squash)
                && string.IsNullOrWhiteSpace(item.NewMessage))
            {
                throw new ArgumentException(
                    $"Item {index.ToString(System.Globalization.CultureInfo.InvariantCulture)}: {item.Action} requires a NewMessage.",
                    nameof(items));
            }
        }
    }

    private static string ActionVerb(RebaseTodoAction action)
    {
        // The exception default catches any enum value that is not listed, so it never turns into
        // a silent pick.
        return action switch
        {
            RebaseTodoAction.Pick => "pick",
            RebaseTodoAction.Reword => "reword",
            RebaseTodoAction.Edit => "edit",
            RebaseTodoAction.Squash => "squash",
            RebaseTodoAction.Fixup => "fixup",
            RebaseTodoAction.Drop => "drop",
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
        };
    }

    /// <summary>
    /// A full 40-character hex SHA.
    /// </summary>
    private static readonly Regex FullSha = new("^[0-9a-fA-F]{40}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
