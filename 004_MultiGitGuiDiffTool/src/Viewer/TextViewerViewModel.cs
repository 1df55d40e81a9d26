/*
 * Turns a read file result into numbered, syntax-highlighted lines, plus a status line giving
 * encoding, line ending and line count. Load is the only way content gets in, and it replaces the
 * lines and labels together.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.SyntaxHighlighting;
using MultiGitGui.Core.Text;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.DiffTool.Viewer;

/// <summary>Read-only viewer state for a single file.</summary>
public sealed partial class TextViewerViewModel(ILocalizationService localization) : ObservableObject
{
    [ObservableProperty] private bool _wrap;
    [ObservableProperty] private string? _notice;

    public IReadOnlyList<ViewerLine> Lines { get; private set; } = System.Array.Empty<ViewerLine>();
    public ILocalizationService Localization => localization;
    public string? FileName { get; private set; }
    private string _encodingLabel = "UTF-8";
    private string _eolLabel = "LF";

    public string StatusText =>
        localization.Format("DiffViewerStatus", _encodingLabel, _eolLabel, Lines.Count);

    public void Load(string fileName, TextFileResult result, SyntaxLanguage language)
    {
        FileName = fileName;
        // Line endings are unified first, so CRLF, a lone CR and LF all split the same way.
        var normalized = result.Text.Replace("\r\n", "\n").Replace("\r", "\n");
        var raw = normalized.Split('\n');
        // A trailing newline leaves an empty last element that is not counted: a\nb\n splits into
        // three parts and gives count 2, and empty text gives count 0.
        var count = raw.Length > 0 && raw[^1].Length == 0 ? raw.Length - 1 : raw.Length;
        var viewerLines = new ViewerLine[count];
        // Gutter width is the digit count of the line count, so with 120 lines every number is
        // padded to three characters, as "  7".
        var width = Math.Max(1, count.ToString().Length);
        for (var i = 0; i < count; i++)
        {
            // Plain text and empty lines skip the tokenizer and get no spans.
            var spans = language == SyntaxLanguage.PlainText || raw[i].Length == 0
                ? System.Collections.Immutable.ImmutableArray<SyntaxSpan>.Empty
                : SyntaxHighlighter.TokenizeLine(raw[i], language);
            viewerLines[i] = new ViewerLine((i + 1).ToString().PadLeft(width), raw[i], spans);
        }

        Lines = viewerLines;
        _encodingLabel = result.Encoding switch
        {
            TextFileEncoding.EditorEncoding.Utf8Bom => "UTF-8 BOM",
            TextFileEncoding.EditorEncoding.Utf16Le => "UTF-16 LE",
            TextFileEncoding.EditorEncoding.Utf16Be => "UTF-16 BE",
            TextFileEncoding.EditorEncoding.Ascii => "ASCII",
            _ => "UTF-8"
        };
        // Only an exact CRLF value is labelled CRLF; every other value falls back to LF.
        _eolLabel = result.Eol == "\r\n" ? "CRLF" : "LF";
        Notice = result.Error;
        // FileName and StatusText raise no notifications of their own, so bindings are told
        // explicitly.
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(StatusText));
    }
}
