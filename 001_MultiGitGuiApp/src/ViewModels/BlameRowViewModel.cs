using MultiGitGui.Core.Models;

namespace MultiGitGui.App.ViewModels;

/// <summary>Display row for a single blame line.</summary>
public sealed class BlameRowViewModel
{
    /// <summary>
    /// Every display property reads through this, and required init means it is set at
    /// construction. When converts to local time before formatting, so the shown date can differ
    /// from the author's own date near midnight.
    /// </summary>
    public required BlameLine Line { get; init; }

    /// <summary>
    /// True when this row is the first line of its commit group.
    /// </summary>
    public bool IsGroupStart { get; init; }

    // ---- Display projection ----

    /// <summary>Line number in the source file.</summary>
    public int LineNumber => Line.LineNumber;

    /// <summary>The line's textual content from the source commit.</summary>
    public string Text => Line.Text;

    /// <summary>Short commit id.</summary>
    public string ShortCommitId => Line.ShortCommitId;

    /// <summary>Display author name. Falls back to an empty string when there is none.</summary>
    public string Author => Line.AuthorName ?? string.Empty;

    /// <summary>Author timestamp, formatted as yyyy-MM-dd for display.</summary>
    public string When => Line.AuthorWhen is { } dt ? dt.ToLocalTime().ToString("yyyy-MM-dd") : string.Empty;

    /// <summary>Commit summary line.</summary>
    public string Summary => Line.Summary;
}
