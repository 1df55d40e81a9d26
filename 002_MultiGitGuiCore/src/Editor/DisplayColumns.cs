using System;

namespace MultiGitGui.Core.Editor;

/// <summary>
/// Shared UTF-16 / display-column math for the custom editor: tab expansion, wide glyphs, and surrogates.
/// </summary>
public static class DisplayColumns
{
    /// <summary>Tab advances to the next <c>TabWidth</c> column stop.</summary>
    public const int TabWidth = 4;

    /// <summary>
    /// Whether one code point / glyph occupies two columns. CJK and common wide glyphs render at two columns;
    /// combining marks and surrogate pairs are kept simple.
    /// </summary>
    public static bool IsWideCodePoint(int cp)
    {
        // CJK ideographs, fullwidth forms, Hangul, Kana, and a few extension blocks.
        return cp is >= 0x1100 and <= 0x115F // Hangul Jamo
            or >= 0x2E80 and <= 0x303E       // CJK Radicals .. CJK Symbols and Punctuation
            or >= 0x3041 and <= 0x33FF       // Kana .. CJK Compatibility
            or >= 0x3400 and <= 0x4DBF       // CJK Extension A
            or >= 0x4E00 and <= 0x9FFF       // CJK Unified Ideographs
            or >= 0xA000 and <= 0xA4CF       // Yi
            or >= 0xAC00 and <= 0xD7A3       // Hangul Syllables
            or >= 0xF900 and <= 0xFAFF       // CJK Compatibility Ideographs
            or >= 0xFE30 and <= 0xFE4F       // CJK Compatibility Forms
            or >= 0xFF00 and <= 0xFF60       // Fullwidth Forms
            or >= 0xFFE0 and <= 0xFFE6       // Fullwidth Signs
            or >= 0x20000 and <= 0x2FFFD     // CJK Extension B..F
            or >= 0x30000 and <= 0x3FFFD;    // CJK Extension G/H
    }

    /// <summary>
    /// Width left to the next tab stop, always 1..TabWidth. For example, with TabWidth 4 a tab at
    /// column 5 takes 4 - 5 % 4 = 3 columns and ends at column 8.
    /// </summary>
    internal static int TabRemainingWidth(int displayBefore) => TabWidth - displayBefore % TabWidth;

    /// <summary>
    /// Measures the glyph starting at utf16Index and reports how many UTF-16 units it spans. A high
    /// surrogate with no low surrogate after it counts as one narrow unit.
    /// </summary>
    internal static int GetCodePointDisplayWidth(ReadOnlySpan<char> text, int utf16Index, int displayBefore, out int utf16Length)
    {
        char c = text[utf16Index];
        if (char.IsHighSurrogate(c) && utf16Index + 1 < text.Length && char.IsLowSurrogate(text[utf16Index + 1]))
        {
            utf16Length = 2;
            return IsWideCodePoint(char.ConvertToUtf32(c, text[utf16Index + 1])) ? 2 : 1;
        }
        if (c == '\t')
        {
            utf16Length = 1;
            return TabRemainingWidth(displayBefore);
        }
        utf16Length = 1;
        return IsWideCodePoint(c) ? 2 : 1;
    }

    /// <summary>Total display-column width of <paramref name="text"/> starting from column 0.</summary>
    public static int Count(ReadOnlySpan<char> text)
    {
        // A tab's width depends on the running column, so this sum must go left to right and
        // cannot be split into independent parts.
        int display = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                display += IsWideCodePoint(char.ConvertToUtf32(c, text[i + 1])) ? 2 : 1;
                i++;
            }
            else if (c == '\t')
            {
                display += TabRemainingWidth(display);
            }
            else
            {
                display += IsWideCodePoint(c) ? 2 : 1;
            }
        }

        return display;
    }

    /// <summary>Display column at the start of the character boundary equal to <paramref name="utf16Index"/>.</summary>
    public static int At(ReadOnlySpan<char> text, int utf16Index)
    {
        // Out-of-range indices are clamped rather than thrown. An index that points at the low
        // half of a pair is moved back to the pair's start, so a caret is never measured
        // mid-glyph.
        utf16Index = Math.Clamp(utf16Index, 0, text.Length);
        if (utf16Index > 0 && utf16Index < text.Length && char.IsLowSurrogate(text[utf16Index]) && char.IsHighSurrogate(text[utf16Index - 1]))
        {
            utf16Index--;
        }

        int display = 0;
        int i = 0;
        while (i < utf16Index)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                // This stops before a pair that straddles the target index. After the adjustment
                // above, that can only happen when the pair is not fully inside the range.
                if (i + 2 > utf16Index)
                {
                    break;
                }

                display += IsWideCodePoint(char.ConvertToUtf32(c, text[i + 1])) ? 2 : 1;
                i += 2;
            }
            else if (c == '\t')
            {
                if (i + 1 > utf16Index)
                {
                    break;
                }

                display += TabRemainingWidth(display);
                i++;
            }
            else
            {
                display += IsWideCodePoint(c) ? 2 : 1;
                i++;
            }
        }

        return display;
    }

    /// <summary>
    /// Hit-tests pointer column geometry: the index whose rendered glyph cell contains the display offset
    /// (left half stays before the glyph).
    /// </summary>
    public static int IndexFromDisplayColumn(ReadOnlySpan<char> text, double displayColumn)
    {
        // A non-positive column maps to index 0. NaN fails both comparisons and falls through to
        // the checks below.
        if (double.IsNaN(displayColumn) || displayColumn <= 0)
        {
            if (displayColumn <= 0)
            {
                return 0;
            }
        }

        if (text.Length == 0)
        {
            return 0;
        }

        int total = Count(text);
        // Columns at or beyond the full width place the caret at the end of the line.
        if (displayColumn >= total)
        {
            return text.Length;
        }

        if (displayColumn < 0)
        {
            return 0;
        }

        int display = 0;
        int i = 0;
        while (i < text.Length)
        {
            int width = GetCodePointDisplayWidth(text, i, display, out int len);
            int glyphStart = display;
            int end = display + width;
            if (displayColumn < end)
            {
                // The left half of a cell resolves before the glyph and the right half after it.
                // For example, a wide glyph at column 2 has its midpoint at 3, so 2.9 gives i and
                // 3.0 gives i + len. A tab of width 3 has its midpoint at start + 1.5.
                double mid = glyphStart + width / 2.0;
                return displayColumn < mid ? i : i + len;
            }

            display = end;
            i += len;
        }

        return text.Length;
    }

    public static int NextCodePointIndex(ReadOnlySpan<char> text, int utf16Index)
    {
        if (utf16Index < 0)
        {
            return 0;
        }

        if (utf16Index >= text.Length)
        {
            return text.Length;
        }

        // When the index sits on the low half of a valid pair, stepping forward one unit lands on
        // the boundary after the pair.
        if (char.IsLowSurrogate(text[utf16Index]) && utf16Index > 0 && char.IsHighSurrogate(text[utf16Index - 1]))
        {
            return Math.Min(utf16Index + 1, text.Length);
        }

        if (char.IsHighSurrogate(text[utf16Index]) && utf16Index + 1 < text.Length
            && char.IsLowSurrogate(text[utf16Index + 1]))
        {
            return utf16Index + 2;
        }

        return utf16Index + 1;
    }

    public static int PreviousCodePointIndex(ReadOnlySpan<char> text, int utf16Index)
    {
        if (utf16Index <= 0)
        {
            return 0;
        }

        if (utf16Index > text.Length)
        {
            utf16Index = text.Length;
        }

        // This steps back over a whole surrogate pair so the caret never lands between its halves.
        if (utf16Index >= 2 && char.IsLowSurrogate(text[utf16Index - 1]) && char.IsHighSurrogate(text[utf16Index - 2]))
        {
            return utf16Index - 2;
        }

        // When the index sits inside a pair, it moves back to the pair's start.
        if (utf16Index > 0 && utf16Index < text.Length
            && char.IsLowSurrogate(text[utf16Index]) && char.IsHighSurrogate(text[utf16Index - 1]))
        {
            return utf16Index - 1;
        }

        if (utf16Index - 1 >= 0 && char.IsLowSurrogate(text[utf16Index - 1])
            && utf16Index - 2 >= 0 && char.IsHighSurrogate(text[utf16Index - 2]))
        {
            return utf16Index - 2;
        }

        return utf16Index - 1;
    }
}
