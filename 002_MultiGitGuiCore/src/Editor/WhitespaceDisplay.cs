using System;
using System.Text;

namespace MultiGitGui.Core.Editor;

/// <summary>
/// Provides the dim-glyph substitution logic used at the rendering layer for visible whitespace.
/// Whitespace stored in the document is unchanged; only the rendered glyph differs.
/// </summary>
public static class WhitespaceDisplay
{
    /// <summary>Middle dot, dimmed at the view layer to stand in for a space.</summary>
    public const char SpaceGlyph = '·';

    /// <summary>Right arrow, dimmed at the view layer to stand in for a tab.</summary>
    public const char TabGlyph = '→';

    /// <summary>
    /// Show and Hide are inverse only when the text contains no literal '·' or '→' characters
    /// already.
    /// </summary>
    public static string Show(string text) => text.Replace('\t', TabGlyph).Replace(' ', SpaceGlyph);

    public static string Hide(string text) => text.Replace(TabGlyph, '\t').Replace(SpaceGlyph, ' ');

    /// <summary>
    /// Expands <paramref name="lineText"/> within [<paramref name="startColumn"/>, <paramref name="endColumn"/>)
    /// with painter-only glyphs (and optional visible-whitespace substitution).
    /// </summary>
    public static string ExpandSegment(string lineText, int startColumn, int endColumn, bool showGlyphs)
    {
        if (string.IsNullOrEmpty(lineText) || startColumn >= endColumn)
        {
            return string.Empty;
        }

        // Columns here are UTF-16 indices, not display columns. They are clamped to the line
        // length.
        int start = Math.Clamp(startColumn, 0, lineText.Length);
        int end = Math.Clamp(endColumn, 0, lineText.Length);
        if (start >= end)
        {
            return string.Empty;
        }

        ReadOnlySpan<char> span = lineText.AsSpan();
        StringBuilder builder = new((end - start) * 2);
        for (int i = start; i < end;)
        {
            char c = span[i];
            // A surrogate pair is copied only when both halves fall inside [start, end). A pair
            // cut by the end boundary falls through to the generic branch, which copies the lone
            // high surrogate as-is.
            if (char.IsHighSurrogate(c) && i + 1 < end && char.IsLowSurrogate(span[i + 1]) && i + 1 < lineText.Length)
            {
                builder.Append(c);
                builder.Append(span[i + 1]);
                i += 2;
            }
            else if (c == '\t')
            {
                // The tab's width is taken from its display column in the whole line, not within
                // the segment, so tab stops line up no matter where the segment starts.
                int advance = DisplayColumns.TabRemainingWidth(DisplayColumns.At(span, i));
                if (showGlyphs)
                {
                    builder.Append(TabGlyph);
                    // The glyph takes the first cell and spaces pad the rest, so the output stays
                    // as wide as the expanded tab.
                    if (advance > 1)
                    {
                        builder.Append(' ', advance - 1);
                    }
                }
                else
                {
                    builder.Append(' ', advance);
                }

                i++;
            }
            else
            {
                if (showGlyphs && c == ' ')
                {
                    builder.Append(SpaceGlyph);
                }
                else
                {
                    builder.Append(c);
                }

                i++;
            }
        }

        return builder.ToString();
    }
}
