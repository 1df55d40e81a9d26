using System.Collections.Immutable;

namespace MultiGitGui.Core.Text;

/// <summary>
/// Skaido tekstą į eilutes be EOL žymių. Po paskutinio EOL pridedama tuščia eilutė.
/// </summary>
public static class LineSplitter
{
	/// <summary>Aptinka Windows (\r\n), Unix (\n) ir senų Mac (\r) eilučių galūnes.</summary>
	public static ImmutableArray<string> Split(string text)
	{
		// Empty text yields no lines at all, not one empty line.
		if (text.Length == 0) return ImmutableArray<string>.Empty;
		var lines = new List<string>();
		int start = 0;
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (c is '\r')
			{
				lines.Add(text[start..i]);
				// CR followed by LF counts as a single break, so "a\r\nb" gives two lines, not
				// three.
				start = i + 1 < text.Length && text[i + 1] == '\n' ? i + 2 : i + 1;
				if (i + 1 < text.Length && text[i + 1] == '\n') i++;
			}
			else if (c is '\n')
			{
				lines.Add(text[start..i]);
				start = i + 1;
			}
		}

		if (start < text.Length)
			lines.Add(text[start..]);
		else if (text.Length > 0 && text[^1] is '\n' or '\r')
			lines.Add(string.Empty);
		return ImmutableArray.Create(lines.ToArray());
	}

	/// <summary>Ar tekstas baigiasi EOL — reikalinga „pridėta/ištrinta paskutinė naujos eilutės" palyginimui.</summary>
	public static bool EndsWithNewline(string text) => text.Length > 0 && text[^1] is '\n' or '\r';
}
