using System.Collections.Immutable;

namespace MultiGitGui.Core.Text;

/// <summary>
/// Žemėlapis „eilutė → faktinė jos EOL žymė diske". Tame pačiame faile gali būti
/// skirtingi EOL (LF/CRLF/CR); žemėlapis leidžia juos atpažinti kiekvienai eilutei atskirai,
/// sinchroniškai su <see cref="LineSplitter"/>.
/// </summary>
public sealed class FileLineEolMap
{
    /// <summary>
    /// Holds one entry per line produced by LineSplitter.Split; null means the line has no line
    /// ending.
    /// </summary>
    private readonly List<LineEndingKind?> _entries;

    public FileLineEolMap()
    {
        _entries = [];
    }

    private FileLineEolMap(List<LineEndingKind?> entries)
    {
        _entries = entries;
    }

    public int Count => _entries.Count;

    /// <summary>
    /// Parseris sinchronizuotas su <see cref="LineSplitter.Split"/> taisyklėmis: galinė
    /// eilutė (be EOL) → <c>null</c> įrašas; tuščias tekstas → tuščias žemėlapis.
    /// </summary>
    public static FileLineEolMap FromText(string text)
    {
        var entries = new List<LineEndingKind?>();
        // Empty text gives zero entries, matching Split's empty array rather than one empty line.
        if (text.Length == 0) return new FileLineEolMap(entries);

        int lineStart = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r')
            {
                // CR followed by LF is one CrLf ending. For "a\r\nb\rc\n" the entries are CrLf,
                // Cr, Lf, null, matching the four lines "a", "b", "c", "".
                entries.Add(i + 1 < text.Length && text[i + 1] == '\n' ? LineEndingKind.CrLf : LineEndingKind.Cr);
                lineStart = (i + 1 < text.Length && text[i + 1] == '\n') ? i + 2 : i + 1;
                // Skips the LF so it is not recorded a second time as its own Lf line.
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
            }
            else if (c == '\n')
            {
                entries.Add(LineEndingKind.Lf);
                lineStart = i + 1;
            }
        }

        // A final line without an ending gets a null entry.
        if (lineStart < text.Length)
        {
            entries.Add(null);
        }
        else if (text.Length > 0 && (text[^1] == '\n' || text[^1] == '\r'))
        {
            // LineSplitter.Split prideda galinį tuščią įrašą po paskutinio EOL — turim laikyti
            // sinchroną.
            entries.Add(null);
        }

        return new FileLineEolMap(entries);
    }

    /// <returns><c>null</c>, jei indeksas už ribų arba eilutė be EOL (failo pabaiga).</returns>
    public LineEndingKind? TryGet(int lineIndex) =>
        lineIndex >= 0 && lineIndex < _entries.Count ? _entries[lineIndex] : null;

    /// <summary>
    /// Any value outside the three known kinds gets an empty label.
    /// </summary>
    public static string Label(LineEndingKind kind) => kind switch
    {
        LineEndingKind.CrLf => "CRLF",
        LineEndingKind.Lf => "LF",
        LineEndingKind.Cr => "CR",
        _ => string.Empty,
    };

    /// <summary>
    /// Ar eilutės faktinis EOL prieštarauja <paramref name="documentEol"/> — paprastas
    /// LF↔LF / CRLF↔CRLF patikrinimas bei bet koks CR-only įrašas (CR niekada nėra
    /// dokumento būsena, todėl bet koks šiuo raktu pažymėtas verčiasi nesuderinamu).
    /// </summary>
    public bool IsInconsistentWithDocumentEol(int lineIndex, string documentEol)
    {
        // Out-of-range lines and lines without an ending are never reported as inconsistent.
        if (TryGet(lineIndex) is not { } kind) return false;
        return kind switch
        {
            LineEndingKind.Lf => documentEol != "\n",
            LineEndingKind.CrLf => documentEol != "\r\n",
            LineEndingKind.Cr => true,
            _ => false,
        };
    }

    /// <summary>
    /// The index is clamped, so a too-large index appends instead of throwing. Inserted lines
    /// default to an unknown ending.
    /// </summary>
    internal void InsertAt(int index, LineEndingKind? value = null)
    {
        index = Math.Clamp(index, 0, _entries.Count);
        _entries.Insert(index, value);
    }

    internal void RemoveRange(int index, int count)
    {
        // The count is trimmed to what remains: index 3 with count 10 on 5 entries removes 2.
        if (count <= 0 || index >= _entries.Count) return;
        count = Math.Min(count, _entries.Count - index);
        _entries.RemoveRange(index, count);
    }

    /// <summary>
    /// Copies the entries, so later edits to other do not change this map.
    /// </summary>
    internal void ReplaceFrom(FileLineEolMap other)
    {
        _entries.Clear();
        _entries.AddRange(other._entries);
    }

    /// <summary>
    /// The copied list makes edits to the clone independent of the original.
    /// </summary>
    internal FileLineEolMap Clone() => new(_entries.ToList());
}
