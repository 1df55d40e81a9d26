using System.Text;

namespace MultiGitGui.Core.Git;

/// <summary>Represents one rebase todo lines.</summary>
public sealed record RebaseTodoLine
{
    /// <summary>Gets or sets the raw.</summary>
    public required string Raw { get; init; }
    /// <summary>Gets or sets the dirty.</summary>
    public bool Dirty { get; init; }
    /// <summary>Gets or sets the is comment.</summary>
    public bool IsComment { get; init; }
    /// <summary>Gets or sets the is blank.</summary>
    public bool IsBlank { get; init; }
    /// <summary>Gets or sets the action.</summary>
    public RebaseTodoAction? Action { get; init; }
    /// <summary>Gets or sets the commit id.</summary>
    public string? CommitId { get; init; }
    /// <summary>Gets or sets the subject.</summary>
    public string? Subject { get; init; }
    /// <summary>Gets or sets the label.</summary>
    public string? Label { get; init; }
    /// <summary>Gets or sets the ref name.</summary>
    public string? RefName { get; init; }
    /// <summary>Gets or sets the exec command.</summary>
    public string? ExecCommand { get; init; }
    /// <summary>Gets or sets the merge flag.</summary>
    public string? MergeFlag { get; init; }

    /// <summary>Returns format.</summary>
    /// <returns>The string value.</returns>
    public string Format()
    {
        // A line that was never edited returns Raw exactly, so its original spacing, short verbs
        // such as "p" and any trailing text come back unchanged.
        if (!Dirty) return Raw;
        // A dirty line is rebuilt from its fields, always using the full verb, so a parsed "f abc"
        // written back after an edit reads "fixup abc". A line with no Action falls to the default
        // arm and returns Raw.
        var result = Action switch
        {
            RebaseTodoAction.Pick or RebaseTodoAction.Reword or RebaseTodoAction.Edit or RebaseTodoAction.Squash or RebaseTodoAction.Fixup or RebaseTodoAction.Drop => FormatCommitLine(),
            RebaseTodoAction.Label => $"label {Label}",
            RebaseTodoAction.Reset => $"reset {Label}",
            RebaseTodoAction.Merge => FormatMergeLine(),
            RebaseTodoAction.UpdateRef => $"update-ref {RefName}",
            RebaseTodoAction.Exec => $"exec {ExecCommand}",
            RebaseTodoAction.Break => "break",
            _ => Raw,
        };
        // A line flagged as a comment but rebuilt from fields gets "# " in front so git skips it;
        // text that already starts with '#' is left as it is.
        if (IsComment && !result.StartsWith('#'))
            result = "# " + result;
        return result;
    }

    private string FormatCommitLine()
    {
        // Action is non-null here because Format only calls this for the six commit actions. For
        // example, Fixup with CommitId "abc123" and Subject "fix typo" gives "fixup abc123 fix
        // typo".
        var verb = ActionVerb(Action!.Value);
        if (!string.IsNullOrEmpty(Subject))
            return $"{verb} {CommitId} {Subject}";
        // With no subject there is no trailing space after the commit id.
        return $"{verb} {CommitId}";
    }

    private string FormatMergeLine()
    {
        // A merge line parsed without a flag gets "-C" when rewritten; a line with no commit id
        // is written with no flag, since a flag needs a commit id after it.
        var flag = MergeFlag ?? "-C";
        // For example, no flag, CommitId "abc", Label "topic" and Subject "Merge topic" give
        // "merge -C abc topic # Merge topic".
        var line = string.IsNullOrEmpty(CommitId) ? $"merge {Label}" : $"merge {flag} {CommitId} {Label}";
        if (!string.IsNullOrEmpty(Subject))
            return line + " # " + Subject;
        return line;
    }

    /// <summary>Returns action verb.</summary>
    /// <param name="action">The action.</param>
    /// <returns>The string value.</returns>
    internal static string ActionVerb(RebaseTodoAction action) => action switch
    {
        RebaseTodoAction.Pick => "pick",
        RebaseTodoAction.Reword => "reword",
        RebaseTodoAction.Edit => "edit",
        RebaseTodoAction.Squash => "squash",
        RebaseTodoAction.Fixup => "fixup",
        RebaseTodoAction.Drop => "drop",
        RebaseTodoAction.Label => "label",
        RebaseTodoAction.Reset => "reset",
        RebaseTodoAction.Merge => "merge",
        RebaseTodoAction.UpdateRef => "update-ref",
        RebaseTodoAction.Exec => "exec",
        RebaseTodoAction.Break => "break",
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };
}

/// <summary>Represents one rebase todo document.</summary>
public sealed class RebaseTodoDocument
{
    /// <summary>
    /// The separator found by Parse, passed on to every document derived from this one so Serialize
    /// writes the same style.
    /// </summary>
    private readonly string _newline;

    /// <summary>
    /// Instances come only from Parse and the With methods, and each of them passes the current
    /// newline along.
    /// </summary>
    private RebaseTodoDocument(IReadOnlyList<RebaseTodoLine> lines, string newline)
    {
        Lines = lines;
        _newline = newline;
    }

    /// <summary>Gets the lines.</summary>
    public IReadOnlyList<RebaseTodoLine> Lines { get; }

    /// <summary>Parses text.</summary>
    /// <param name="text">The text.</param>
    /// <returns>The rebase todo document.</returns>
    public static RebaseTodoDocument Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // If even one CRLF appears, the whole text is split and rejoined with CRLF; otherwise "\n"
        // is used.
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        // Empty text gives zero lines rather than one blank line, so Serialize returns an empty
        // string again.
        if (text.Length == 0)
            return new RebaseTodoDocument(Array.Empty<RebaseTodoLine>(), newline);
        // Keeping empty pieces means "pick a\n" becomes two lines, the second one blank, so the
        // trailing newline comes back on Serialize.
        var rawLines = text.Split(newline, StringSplitOptions.None);
        var lines = new List<RebaseTodoLine>(rawLines.Length);
        foreach (var raw in rawLines)
            lines.Add(ParseLine(raw));
        return new RebaseTodoDocument(lines, newline);
    }

    /// <summary>Serializes the data.</summary>
    /// <returns>The string value.</returns>
    public string Serialize()
    {
        if (Lines.Count == 0)
            return string.Empty;

        var builder = new StringBuilder();
        for (var i = 0; i < Lines.Count; i++)
        {
            builder.Append(Lines[i].Format());
            // Separators go only between lines. A trailing newline survives because it was parsed
            // as a final blank line.
            if (i < Lines.Count - 1)
                builder.Append(_newline);
        }

        return builder.ToString();
    }

    /// <summary>Returns with action.</summary>
    /// <param name="index">The index.</param>
    /// <param name="action">The action.</param>
    /// <returns>The rebase todo document.</returns>
    public RebaseTodoDocument WithAction(int index, RebaseTodoAction action)
    {
        var line = Lines[index];
        // Only lines with a recognized verb can change action. Blank lines, comments, noop lines
        // and unknown lines are refused.
        if (line.Action is null)
            throw new InvalidOperationException("That todo line has no rebase action.");

        // The copy leaves this document unchanged. Setting Dirty makes Format rebuild the line
        // with the new verb instead of returning the old Raw.
        var copy = Lines.ToArray();
        copy[index] = line with { Action = action, Dirty = true };
        return new RebaseTodoDocument(copy, _newline);
    }

    /// <summary>Returns with merge reword.</summary>
    /// <param name="index">The index.</param>
    /// <returns>The rebase todo document.</returns>
    public RebaseTodoDocument WithMergeReword(int index)
    {
        var line = Lines[index];
        if (line.Action != RebaseTodoAction.Merge)
            throw new InvalidOperationException("Merge reword requires a merge todo line.");

        var copy = Lines.ToArray();
        copy[index] = line with { MergeFlag = "-c", Dirty = true };
        return new RebaseTodoDocument(copy, _newline);
    }

    /// <summary>Returns with lines.</summary>
    /// <param name="lines">The lines.</param>
    /// <returns>The rebase todo document.</returns>
    public RebaseTodoDocument WithLines(IReadOnlyList<RebaseTodoLine> lines)
    {
        // The caller's list is used as given, and only the newline style is kept. Lines in it that
        // are not Dirty print their Raw text.
        return new RebaseTodoDocument(lines, _newline);
    }

    /// <summary>Creates commit line.</summary>
    /// <param name="action">The action.</param>
    /// <param name="commitId">The commit id.</param>
    /// <param name="subject">The subject.</param>
    /// <returns>The rebase todo line.</returns>
    public static RebaseTodoLine CreateCommitLine(RebaseTodoAction action, string commitId, string? subject)
    {
        // Raw matches what Format produces for these fields, with no trailing space when there is
        // no subject. Dirty is set, so Format rebuilds from the fields either way.
        var raw = string.IsNullOrEmpty(subject)
            ? $"{RebaseTodoLine.ActionVerb(action)} {commitId}"
            : $"{RebaseTodoLine.ActionVerb(action)} {commitId} {subject}";
        return new RebaseTodoLine
        {
            Raw = raw,
            Dirty = true,
            Action = action,
            CommitId = commitId,
            Subject = subject,
        };
    }

    /// <summary>Creates exec line.</summary>
    /// <param name="command">The command.</param>
    /// <returns>The rebase todo line.</returns>
    public static RebaseTodoLine CreateExecLine(string command)
    {
        // Raw and ExecCommand are kept consistent, so the line prints the same whether or not
        // Format rebuilds it.
        return new RebaseTodoLine
        {
            Raw = $"exec {command}",
            Dirty = true,
            Action = RebaseTodoAction.Exec,
            ExecCommand = command,
        };
    }

    /// <summary>Returns whether commit action.</summary>
    /// <param name="action">The action.</param>
    /// <returns>True if the condition holds; otherwise false.</returns>
    public static bool IsCommitAction(RebaseTodoAction? action) => action is
        RebaseTodoAction.Pick or RebaseTodoAction.Reword or RebaseTodoAction.Edit or
        RebaseTodoAction.Squash or RebaseTodoAction.Fixup or RebaseTodoAction.Drop;

    private static RebaseTodoLine ParseLine(string raw)
    {
        // An empty line is blank. A line of only whitespace becomes blank further down, after
        // trimming.
        if (raw.Length == 0)
            return new RebaseTodoLine { Raw = raw, IsBlank = true };

        // Leading whitespace is ignored when detecting the verb, but Raw keeps it for
        // round-tripping.
        var trimmedStart = raw.TrimStart();
        // A line starting with '#' or with the text "noop" gets no action. Only the '#' lines are
        // flagged as comments.
        if (trimmedStart.StartsWith('#') || trimmedStart.StartsWith("noop", StringComparison.Ordinal))
            return new RebaseTodoLine { Raw = raw, IsComment = trimmedStart.StartsWith('#') };

        // Tokens are split only on spaces. For example, "   " trims to empty, gives zero tokens
        // and is treated as blank.
        var tokens = trimmedStart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            return new RebaseTodoLine { Raw = raw, IsBlank = true };

        var verb = tokens[0];
        // An unrecognized verb keeps the line as plain Raw with no action, so it is written back
        // unchanged.
        if (!TryMapVerb(verb, out var action))
            return new RebaseTodoLine { Raw = raw };

        return action switch
        {
            RebaseTodoAction.Pick or RebaseTodoAction.Reword or RebaseTodoAction.Edit or RebaseTodoAction.Squash or RebaseTodoAction.Fixup or RebaseTodoAction.Drop => ParseCommitLine(raw, action, tokens),
            RebaseTodoAction.Label => new RebaseTodoLine { Raw = raw, Action = action, Label = tokens.Length > 1 ? tokens[1] : null },
            RebaseTodoAction.Reset => new RebaseTodoLine { Raw = raw, Action = action, Label = tokens.Length > 1 ? tokens[1] : null },
            RebaseTodoAction.Merge => ParseMergeLine(raw, tokens),
            RebaseTodoAction.UpdateRef => new RebaseTodoLine { Raw = raw, Action = action, RefName = tokens.Length > 1 ? tokens[1] : null },
            RebaseTodoAction.Exec => new RebaseTodoLine { Raw = raw, Action = action, ExecCommand = RestAfterVerb(trimmedStart, verb) },
            RebaseTodoAction.Break => new RebaseTodoLine { Raw = raw, Action = action },
            _ => new RebaseTodoLine { Raw = raw },
        };
    }

    private static RebaseTodoLine ParseCommitLine(string raw, RebaseTodoAction action, string[] tokens)
    {
        // The subject is rejoined with single spaces, so "pick abc  fix  typo" gives the subject
        // "fix typo". This only matters once the line is dirty.
        var commitId = tokens.Length > 1 ? tokens[1] : null;
        var subject = tokens.Length > 2
            ? string.Join(' ', tokens[2..])
            : null;
        return new RebaseTodoLine
        {
            Raw = raw,
            Action = action,
            CommitId = commitId,
            Subject = subject,
        };
    }

    /// <summary>
    /// For example, "merge -C abc123 topic # Merge topic" gives flag "-C", sha "abc123", label
    /// "topic" and subject "Merge topic". "merge topic" gives only the label "topic".
    /// </summary>
    private static RebaseTodoLine ParseMergeLine(string raw, string[] tokens)
    {
        // merge <flag>? <sha> <label> # <subject>
        string? flag = null;
        string? sha = null;
        string? label = null;
        string? subject = null;
        var index = 1;
        // A commit id is read only when it follows a "-C" or "-c" flag. Without a flag, the first
        // token after the verb is taken as the label.
        if (index < tokens.Length && (tokens[index] == "-C" || tokens[index] == "-c"))
        {
            flag = tokens[index];
            index++;
            if (index < tokens.Length)
            {
                sha = tokens[index];
                index++;
            }
        }

        // The label is the next token unless that token is the "#" that starts the subject.
        if (index < tokens.Length && tokens[index] != "#")
        {
            label = tokens[index];
            index++;
        }

        // The subject starts only at a separate "#" token, and the rest is rejoined with single
        // spaces.
        if (index < tokens.Length && tokens[index] == "#")
        {
            index++;
            if (index < tokens.Length)
                subject = string.Join(' ', tokens[index..]);
        }

        return new RebaseTodoLine
        {
            Raw = raw,
            Action = RebaseTodoAction.Merge,
            MergeFlag = flag,
            CommitId = sha,
            Label = label,
            Subject = subject,
        };
    }

    /// <summary>
    /// Unlike commit subjects, the command keeps its inner spacing. For example, "x  make  test"
    /// gives "make  test". An empty remainder gives null.
    /// </summary>
    private static string? RestAfterVerb(string trimmedStart, string verb)
    {
        // The verb is the first token of trimmedStart, so this finds it at index 0.
        var index = trimmedStart.IndexOf(verb, StringComparison.Ordinal);
        if (index < 0)
            return null;
        var rest = trimmedStart[(index + verb.Length)..].TrimStart();
        return rest.Length == 0 ? null : rest;
    }

    /// <summary>
    /// Matching is case-sensitive and accepts full verbs and one-letter short forms. "update-ref"
    /// has no short form here.
    /// </summary>
    private static bool TryMapVerb(string verb, out RebaseTodoAction action)
    {
        switch (verb)
        {
            case "pick" or "p":
                action = RebaseTodoAction.Pick;
                return true;
            case "reword" or "r":
                action = RebaseTodoAction.Reword;
                return true;
            case "edit" or "e":
                action = RebaseTodoAction.Edit;
                return true;
            case "squash" or "s":
                action = RebaseTodoAction.Squash;
                return true;
            case "fixup" or "f":
                action = RebaseTodoAction.Fixup;
                return true;
            case "drop" or "d":
                action = RebaseTodoAction.Drop;
                return true;
            case "label" or "l":
                action = RebaseTodoAction.Label;
                return true;
            case "reset" or "t":
                action = RebaseTodoAction.Reset;
                return true;
            case "merge" or "m":
                action = RebaseTodoAction.Merge;
                return true;
            case "update-ref":
                action = RebaseTodoAction.UpdateRef;
                return true;
            case "exec" or "x":
                action = RebaseTodoAction.Exec;
                return true;
            case "break" or "b":
                action = RebaseTodoAction.Break;
                return true;
            default:
                // On failure the out value is set to Pick only because out parameters must be
                // assigned. ParseLine ignores it when false is returned.
                action = RebaseTodoAction.Pick;
                return false;
        }
    }
}

/// <summary>Represents one rebase commit intent.</summary>
public sealed record RebaseCommitIntent(string CommitId, RebaseTodoAction Action, string? NewMessage = null, string? Subject = null);

/// <summary>Represents one rebase external pick.</summary>
public sealed record RebaseExternalPick(string CommitId, string Subject, bool IsMerge);
