/*
 * Turns a small subset of Markdown into a list of block objects. Those blocks are level-1 and
 * level-2 headings, single-line bullets and paragraphs, each holding plain and bold inline runs.
 * Parse walks the input line by line, gathering paragraph lines until a blank line, heading or
 * bullet flushes them. ParseInlines splits each block's text on paired "**" markers.
 * MarkdownInlineTextBlock then rebuilds a TextBlock's runs from such an inline list whenever its
 * InlinesSource property changes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace MultiGitGui.App.Markdown;

public static class MiniMarkdown
{
    /// <summary>
    /// Null, empty or whitespace-only input yields an empty list. Each line is trimmed only at the
    /// end, so "  - item" keeps its indent and becomes paragraph text rather than a bullet.
    /// </summary>
    public static IReadOnlyList<MarkdownBlock> Parse(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
            return [];

        List<MarkdownBlock> result = [];
        List<string> paragraphLines = [];

        // Consecutive non-special lines form one paragraph, joined with Environment.NewLine. For
        // example, "a" then "b" gives a single paragraph whose text is "a", a newline, then "b".
        void FlushParagraph()
        {
            if (paragraphLines.Count == 0)
                return;

            string text = string.Join(Environment.NewLine, paragraphLines);
            result.Add(new MarkdownParagraphBlock(ParseInlines(text)));
            paragraphLines.Clear();
        }

        // CRLF is turned into LF before splitting, so Windows line endings leave no trailing '\r'.
        // Any lone '\r' would also be removed by the TrimEnd that follows.
        foreach (string raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.TrimEnd();
            if (string.IsNullOrWhiteSpace(line))
            {
                FlushParagraph();
                continue;
            }

            // Only "# " and "## " are recognised. "### x" and "#x" fall through to paragraph text,
            // with the hashes kept.
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                FlushParagraph();
                result.Add(new MarkdownHeadingBlock(2, ParseInlines(line[3..].Trim())));
                continue;
            }

            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                FlushParagraph();
                result.Add(new MarkdownHeadingBlock(1, ParseInlines(line[2..].Trim())));
                continue;
            }

            // Every "- " line becomes its own bullet block. Bullets do not nest, and a following
            // plain line starts a new paragraph rather than continuing the item.
            if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                FlushParagraph();
                result.Add(new MarkdownBulletBlock(ParseInlines(line[2..].Trim())));
                continue;
            }

            paragraphLines.Add(line);
        }

        FlushParagraph();
        return result;
    }

    /// <summary>
    /// Scans for paired "**" markers. "a **b** c" yields text "a ", bold "b" and text " c". An
    /// unclosed marker, as in "x **y", is kept literally: text "x ", then text "**y".
    /// </summary>
    private static IReadOnlyList<MarkdownInline> ParseInlines(string text)
    {
        List<MarkdownInline> result = [];
        int index = 0;

        while (index < text.Length)
        {
            int start = text.IndexOf("**", index, StringComparison.Ordinal);
            if (start < 0)
            {
                AddText(result, text[index..]);
                break;
            }

            AddText(result, text[index..start]);
            int end = text.IndexOf("**", start + 2, StringComparison.Ordinal);
            if (end < 0)
            {
                AddText(result, text[start..]);
                break;
            }

            AddText(result, text[(start + 2)..end], bold: true);
            index = end + 2;
        }

        return result;
    }

    private static void AddText(ICollection<MarkdownInline> target, string text, bool bold = false)
    {
        // Empty pieces are dropped. "****" or a leading "**bold**" therefore add no empty runs.
        if (text.Length == 0)
            return;

        MarkdownInline inline = bold ? new MarkdownBoldInline(text) : new MarkdownTextInline(text);
        target.Add(inline);
    }
}

public abstract class MarkdownBlock
{
    protected MarkdownBlock(IReadOnlyList<MarkdownInline> inlines)
    {
        Inlines = inlines;
    }

    public IReadOnlyList<MarkdownInline> Inlines { get; }
}

public sealed class MarkdownHeadingBlock : MarkdownBlock
{
    public MarkdownHeadingBlock(int level, IReadOnlyList<MarkdownInline> inlines)
        : base(inlines)
    {
        Level = level;
    }

    public int Level { get; }
}

public sealed class MarkdownBulletBlock : MarkdownBlock
{
    public MarkdownBulletBlock(IReadOnlyList<MarkdownInline> inlines)
        : base(inlines)
    {
    }
}

public sealed class MarkdownParagraphBlock : MarkdownBlock
{
    public MarkdownParagraphBlock(IReadOnlyList<MarkdownInline> inlines)
        : base(inlines)
    {
    }
}

public abstract class MarkdownInline
{
    protected MarkdownInline(string text)
    {
        Text = text;
    }

    public string Text { get; }
}

public sealed class MarkdownTextInline : MarkdownInline
{
    public MarkdownTextInline(string text)
        : base(text)
    {
    }
}

public sealed class MarkdownBoldInline : MarkdownInline
{
    public MarkdownBoldInline(string text)
        : base(text)
    {
    }
}

public sealed class MarkdownInlineTextBlock : TextBlock
{
    public static readonly StyledProperty<IReadOnlyList<MarkdownInline>?> InlinesSourceProperty =
        AvaloniaProperty.Register<MarkdownInlineTextBlock, IReadOnlyList<MarkdownInline>?>(nameof(InlinesSource));

    static MarkdownInlineTextBlock()
    {
        // Any assignment to InlinesSource triggers a full rebuild of Inlines on that instance.
        InlinesSourceProperty.Changed.AddClassHandler<MarkdownInlineTextBlock>(static (control, _) => control.RefreshInlines());
    }

    public IReadOnlyList<MarkdownInline>? InlinesSource
    {
        get => GetValue(InlinesSourceProperty);
        set => SetValue(InlinesSourceProperty, value);
    }

    private void RefreshInlines()
    {
        // Existing runs are cleared before refilling. Setting InlinesSource to null leaves the
        // block empty.
        if (Inlines is null)
            return;

        Inlines.Clear();
        if (InlinesSource is null)
            return;

        foreach (MarkdownInline item in InlinesSource)
        {
            Inlines.Add(new Run
            {
                Text = item.Text,
                FontWeight = item is MarkdownBoldInline ? FontWeight.Bold : FontWeight.Normal
            });
        }
    }
}
