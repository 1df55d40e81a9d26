using System.Text;

namespace MultiGitGui.Core.Text;

/// <summary>Failo turinys nėra tinkamas UTF-8 tekstas.</summary>
public sealed class TextEncodingException : Exception
{
	/// <summary>
	/// The message always names UTF-8, whatever encoding was attempted.
	/// </summary>
	public TextEncodingException(string path, Exception inner = null) : base(message: $"'{path}' is not valid UTF-8 text.", inner) => Path = path;

	/// <summary>Tikslus failas, kurio baitai negali būti koduoti į UTF-8 tekstą.</summary>
	public string Path { get; }
}

/// <summary>
/// BOM ir EOL detekcija bei atstatymas įrašant failą.
/// </summary>
public static class TextFileEncoding
{
	/// <summary>Failo kodavimas (<see cref="Encode(string, string, EditorEncoding)"/>).</summary>
	public enum EditorEncoding
	{
		Utf8,
		Utf8Bom,
		Utf16Le,
		Utf16Be,
		/// <summary>
		/// Ascii is the only mode whose output cannot represent every character.
		/// </summary>
		Ascii,
	}

	/// <summary>Ar failas prasideda UTF-8 BOM žyme.</summary>
	public static bool HasUtf8Bom(byte[] bytes) => bytes.Length >= 3 && bytes[0] is 0xEF && bytes[1] is 0xBB && bytes[2] is 0xBF;

	/// <summary>
	/// Kodavimas pagal BOM žymę; be BOM — UTF-8.
	/// </summary>
	public static EditorEncoding DetectEncoding(byte[] bytes) =>
		HasUtf8Bom(bytes) ? EditorEncoding.Utf8Bom :
		bytes.Length >= 2 && bytes[0] is 0xFF && bytes[1] is 0xFE ? EditorEncoding.Utf16Le :
		bytes.Length >= 2 && bytes[0] is 0xFE && bytes[1] is 0xFF ? EditorEncoding.Utf16Be :
		EditorEncoding.Utf8;

	/// <summary>
	/// Eilučių galūnės iš <paramref name="bytes"/> pagal pirmą rastą EOL: LF → <c>"\n"</c>,
	/// CR+LF → <c>"\r\n"</c>; nerasta — <c>"\n"</c>.
	/// </summary>
	public static string DetectEol(byte[] bytes)
	{
		// Works on raw bytes; UTF-16 input with a BOM is re-encoded as UTF-8 first. The first LF or CRLF found decides, and a lone CR is skipped.
		EditorEncoding detected = DetectEncoding(bytes);
		if (detected is EditorEncoding.Utf16Le or EditorEncoding.Utf16Be) bytes = Encoding.UTF8.GetBytes(PayloadEncoding(detected).GetString(bytes, 2, bytes.Length - 2));
		for (int i = 0; i + 1 < bytes.Length; i++)
		{
			// In mixed files the first ending wins: "a\nb\r\n" gives "\n".
			if (bytes[i] is 10) return "\n";
			if (bytes[i] is 13 && bytes[i + 1] is 10) return "\r\n";
		}

		return "\n";
	}

	/// <summary>Tekstinė EOL detekcija — bet koks \r\n tekste reiškia Windows galūnes.</summary>
	public static string DetectEol(string text) => text.Contains("\r\n") ? "\r\n" : "\n";

	/// <summary>BOM baitai nurodytam kodavimui.</summary>
	public static byte[] BomFor(EditorEncoding encoding) => encoding switch
	{
		EditorEncoding.Utf8Bom => [0xEF, 0xBB, 0xBF],
		EditorEncoding.Utf16Le => [0xFF, 0xFE],
		EditorEncoding.Utf16Be => [0xFE, 0xFF],
		_ => [],
	};

	/// <summary>Turinio kodavimas be BOM.</summary>
	public static Encoding PayloadEncoding(EditorEncoding encoding) => encoding switch
	{
		EditorEncoding.Utf16Le => new UnicodeEncoding(false, false),
		EditorEncoding.Utf16Be => new UnicodeEncoding(true, false),
		EditorEncoding.Ascii => Encoding.ASCII,
		_ => new UTF8Encoding(false),
	};

	/// <summary>
	/// Suvienodina eilučių galūnes į <paramref name="eol"/> ir koduoja tekstą nurodytu kodavimu;
	/// UTF-8-BOM ir UTF-16 atvejais priekyje rašomas BOM.
	/// </summary>
	public static byte[] Encode(string text, string eol, EditorEncoding encoding)
	{
		// Everything is normalized to LF first so that existing CRLF is not doubled into CR CR LF
		// when expanded again. Any eol other than "\r\n" produces LF.
		string result = text.Replace("\r\n", "\n").Replace("\r", "\n");
		if (eol == "\r\n") result = result.Replace("\n", "\r\n");
		// GetBytes writes no BOM; the BOM is prepended below. Encoding.ASCII replaces non-ASCII
		// characters with '?'.
		byte[] body = PayloadEncoding(encoding).GetBytes(result);
		return encoding is EditorEncoding.Utf8Bom or EditorEncoding.Utf16Le or EditorEncoding.Utf16Be
			? [.. BomFor(encoding), .. body]
			: body;
	}

	/// <summary>Įrašo tekstą į kelią. Failui egzistuojant — jo esamą EOL/BOM režimą atitinkant; naujam failui — derinama su koduojančiu modeliu.</summary>
	public static void SaveText(string path, string text, EditorEncoding encoding = EditorEncoding.Utf8, string eol = null)
	{
		// An explicit eol skips reading the existing file, so an existing BOM is not preserved in
		// that case.
		string newEol = eol;
		bool hadBom = false;
		if (newEol is null && System.IO.File.Exists(path))
		{
			byte[] existing = System.IO.File.ReadAllBytes(path);
			hadBom = HasUtf8Bom(existing);
			newEol = DetectEol(existing);
		}

		newEol ??= "\n";
		// Only plain Utf8 is switched to Utf8Bom to keep an existing UTF-8 BOM; other encodings
		// are written as requested.
		if (encoding is EditorEncoding.Utf8 && hadBom) encoding = EditorEncoding.Utf8Bom;
		// Overwrites the whole file in one call.
		System.IO.File.WriteAllBytes(path, Encode(text, newEol, encoding));
	}

	/// <summary>UTF-8 tekstas su nurodytais BOM baitais priekyje.</summary>
	public static byte[] Encode(string text, string eol, byte[] bom)
	{
		// The body is UTF-8 without a BOM, and the caller's bytes are prepended unchanged,
		// whatever they contain.
		byte[] body = Encode(text, eol, EditorEncoding.Utf8);
		return bom.Length == 0 ? body : [.. bom, .. body];
	}

	public static byte[] Encode(string text, string eol, bool bom) => Encode(text, eol, bom ? EditorEncoding.Utf8Bom : EditorEncoding.Utf8);
}
