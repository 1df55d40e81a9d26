/*
 * Turns one line of text into coloured spans for a chosen language, keeping no state between
 * calls. TokenizeLine sends XML and HTML to a tag scanner, and Markdown to a scanner for headings,
 * list markers and inline code. An INI or TOML section line becomes a single type span. Every
 * other language is looked up in a profile table built once, and TokenizeCode scans the line with
 * that profile. Each scanner adds spans left to right, and characters that get no span keep the
 * default colour.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace MultiGitGui.Core.SyntaxHighlighting;

/// <summary>
/// Colours one line of source text at a time. Each line is read on its own, so a block comment
/// or string that spans lines is coloured only on the line where it opens.
/// </summary>
public static class SyntaxHighlighter
{
    /// <summary>How the code scanner reads one language.</summary>
    private sealed record Profile(
        string[] LineComments,
        string? BlockStart,
        string? BlockEnd,
        string Quotes,
        FrozenSet<string> Keywords,
        FrozenSet<string> Types,
        bool UpperCaseIsType = false,
        char KeySuffix = '\0');

    /// <summary>
    /// Built once when the class is first used. A language missing from this table and not handled
    /// by a special case gets no spans.
    /// </summary>
    private static readonly FrozenDictionary<SyntaxLanguage, Profile> Profiles = BuildProfiles();

    /// <summary>
    /// The coloured runs of <paramref name="line"/>, in order and without overlaps; characters in
    /// no run are <see cref="SyntaxTokenKind.Default"/>. Plain text and empty lines give none.
    /// </summary>
    public static ImmutableArray<SyntaxSpan> TokenizeLine(string line, SyntaxLanguage language)
    {
        if (string.IsNullOrEmpty(line) || language == SyntaxLanguage.PlainText)
        {
            return ImmutableArray<SyntaxSpan>.Empty;
        }

        var spans = ImmutableArray.CreateBuilder<SyntaxSpan>();
        switch (language)
        {
            case SyntaxLanguage.Xml or SyntaxLanguage.Html:
                TokenizeMarkup(line, spans);
                break;
            case SyntaxLanguage.Markdown:
                TokenizeMarkdown(line, spans);
                break;
            // The guard applies to both Ini and Toml; other lines in those languages fall through
            // to their profiles. Leading spaces are included, so "  [core]" is one span from
            // position 0 to the end.
            case SyntaxLanguage.Ini or SyntaxLanguage.Toml when line.TrimStart().StartsWith('['):
                spans.Add(new SyntaxSpan(0, line.Length, SyntaxTokenKind.Type));
                break;
            default:
                if (Profiles.TryGetValue(language, out var profile))
                {
                    TokenizeCode(line, profile, spans);
                }

                break;
        }

        return spans.ToImmutable();
    }

    /// <summary>
    /// Each position is tried in a fixed order: whitespace, line comment, block comment, string,
    /// number, word, then a single character. Strings are consumed whole, so a comment marker
    /// inside a quoted string does not start a comment.
    /// </summary>
    private static void TokenizeCode(string line, Profile profile, ImmutableArray<SyntaxSpan>.Builder spans)
    {
        var i = 0;
        while (i < line.Length)
        {
            var c = line[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            // A line comment runs to the end of the line, so scanning stops here.
            if (profile.LineComments.Any(prefix => string.CompareOrdinal(line, i, prefix, 0, prefix.Length) == 0))
            {
                spans.Add(new SyntaxSpan(i, line.Length - i, SyntaxTokenKind.Comment));
                return;
            }

            if (profile.BlockStart is { } blockStart && string.CompareOrdinal(line, i, blockStart, 0, blockStart.Length) == 0)
            {
                var close = line.IndexOf(profile.BlockEnd!, i + blockStart.Length, StringComparison.Ordinal);
                var end = close < 0 ? line.Length : close + profile.BlockEnd!.Length;
                spans.Add(new SyntaxSpan(i, end - i, SyntaxTokenKind.Comment));
                i = end;
                continue;
            }

            int start = i;
            SyntaxTokenKind kind;
            if (profile.Quotes.Contains(c))
            {
                // In a key/value profile, a quoted token followed by the separator is coloured as
                // a type. In the JSON "name": 1, the quoted name is a type while a quoted value
                // stays a string.
                i = SkipString(line, i);
                kind = IsKey(line, i, profile) ? SyntaxTokenKind.Type : SyntaxTokenKind.String;
            }
            else if (char.IsAsciiDigit(c) || (c == '.' && i + 1 < line.Length && char.IsAsciiDigit(line[i + 1])))
            {
                // A number takes letters, digits, dots and underscores, plus a sign only right
                // after e or E, so 1.5e-3f and 0x1F are each one token. line[i - 1] exists because
                // i was just advanced.
                i++;
                while (i < line.Length && (char.IsAsciiLetterOrDigit(line[i]) || line[i] is '.' or '_'
                       || (line[i] is '+' or '-' && line[i - 1] is 'e' or 'E')))
                {
                    i++;
                }

                kind = SyntaxTokenKind.Number;
            }
            else if (char.IsLetter(c) || c is '_' or '$' or '@')
            {
                // Words start with a letter, '_', '$' or '@'. In key/value profiles a '-' also
                // continues a word, so a YAML key such as max-size is one token.
                i++;
                while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] is '_' or '-' && profile.KeySuffix != '\0'))
                {
                    i++;
                }

                // Precedence is key, then keyword, then type. Python's True is a keyword although
                // it is capitalised, while in C# string is a type by the set and List by its
                // capital letter.
                var word = line[start..i];
                kind = IsKey(line, i, profile) ? SyntaxTokenKind.Type
                    : profile.Keywords.Contains(word) ? SyntaxTokenKind.Keyword
                    : profile.Types.Contains(word) || (profile.UpperCaseIsType && char.IsUpper(word[0])) ? SyntaxTokenKind.Type
                    : SyntaxTokenKind.Default;
            }
            else
            {
                // Operators are coloured one character at a time, so == becomes two operator
                // spans. Characters in neither set get no span.
                i++;
                kind = "(){}[];,.".Contains(c) ? SyntaxTokenKind.Punctuation
                    : "+-*/%=<>!&|^~?:".Contains(c) ? SyntaxTokenKind.Operator
                    : SyntaxTokenKind.Default;
            }

            if (kind != SyntaxTokenKind.Default)
            {
                spans.Add(new SyntaxSpan(start, i - start, kind));
            }
        }
    }

    /// <summary>The index after the closing quote (or the line end); a backslash escapes.</summary>
    private static int SkipString(string line, int start)
    {
        // A backslash skips the next character, so in "a\"b" the escaped quote does not close the
        // string. A backslash as the last character moves i past the end, which Math.Min then
        // clamps.
        var quote = line[start];
        var i = start + 1;
        while (i < line.Length && line[i] != quote)
        {
            i += line[i] == '\\' ? 2 : 1;
        }

        return Math.Min(i + 1, line.Length);
    }

    /// <summary>A key of a key/value language: the token is followed by its separator.</summary>
    private static bool IsKey(string line, int end, Profile profile)
    {
        // Only the JSON, YAML, TOML and INI profiles set a KeySuffix; for all others nothing is a
        // key.
        if (profile.KeySuffix == '\0')
        {
            return false;
        }

        // Spaces and tabs between the token and the separator are skipped, so "port  = 80" still
        // marks port as a key.
        while (end < line.Length && line[end] is ' ' or '\t')
        {
            end++;
        }

        return end < line.Length && line[end] == profile.KeySuffix;
    }

    /// <summary>Comments, tag names (keyword), attribute names (type) and quoted values.</summary>
    private static void TokenizeMarkup(string line, ImmutableArray<SyntaxSpan>.Builder spans)
    {
        // inTag starts false on every line, so attributes on a line after the one that opened the
        // tag are not coloured.
        var i = 0;
        var inTag = false;
        while (i < line.Length)
        {
            // Comments are matched before anything else, inside a tag or not. An unclosed comment
            // runs to the line end.
            if (string.CompareOrdinal(line, i, "<!--", 0, 4) == 0)
            {
                var close = line.IndexOf("-->", i + 4, StringComparison.Ordinal);
                var end = close < 0 ? line.Length : close + 3;
                spans.Add(new SyntaxSpan(i, end - i, SyntaxTokenKind.Comment));
                i = end;
                continue;
            }

            var c = line[i];
            var start = i;
            // The '<' and any following '/', '?' or '!' form one punctuation span, so "</" and
            // "<!" stay together, and the name after them becomes a keyword. inTag is set whether
            // or not a name followed.
            if (c == '<')
            {
                i++;
                while (i < line.Length && line[i] is '/' or '?' or '!')
                {
                    i++;
                }

                spans.Add(new SyntaxSpan(start, i - start, SyntaxTokenKind.Punctuation));
                start = i;
                while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] is ':' or '-' or '_' or '.'))
                {
                    i++;
                }

                if (i > start)
                {
                    spans.Add(new SyntaxSpan(start, i - start, SyntaxTokenKind.Keyword));
                }

                inTag = true;
            }
            else if (inTag && c is '>' or '/' or '?' or '=')
            {
                i++;
                // Only '>' ends the tag; '/', '?' and '=' keep it open. In "/>", the slash is
                // punctuation and the '>' then closes the tag.
                inTag = c != '>';
                spans.Add(new SyntaxSpan(start, 1, c == '=' ? SyntaxTokenKind.Operator : SyntaxTokenKind.Punctuation));
            }
            else if (inTag && c is '"' or '\'')
            {
                // Quoted values have no escapes: the next matching quote ends them, or the line
                // end if there is none.
                i = line.IndexOf(c, i + 1) is var close and >= 0 ? close + 1 : line.Length;
                spans.Add(new SyntaxSpan(start, i - start, SyntaxTokenKind.String));
            }
            else if (inTag && (char.IsLetter(c) || c == '_'))
            {
                while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] is ':' or '-' or '_' or '.'))
                {
                    i++;
                }

                spans.Add(new SyntaxSpan(start, i - start, SyntaxTokenKind.Type));
            }
            else
            {
                // Text outside tags, and any other character, gets no span.
                i++;
            }
        }
    }

    /// <summary>Headings and list markers as keywords, inline code as strings.</summary>
    private static void TokenizeMarkdown(string line, ImmutableArray<SyntaxSpan>.Builder spans)
    {
        // TrimStart removes all leading whitespace, so indent counts tabs too. A heading colours
        // the whole trimmed line, and inline code in it is not looked for.
        var trimmed = line.TrimStart();
        var indent = line.Length - trimmed.Length;
        if (trimmed.StartsWith('#'))
        {
            spans.Add(new SyntaxSpan(indent, trimmed.Length, SyntaxTokenKind.Keyword));
            return;
        }

        // Only the marker character is coloured, at the indent position; numbered list items get
        // no marker span.
        if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed.StartsWith("* ", StringComparison.Ordinal) || trimmed.StartsWith("> ", StringComparison.Ordinal))
        {
            spans.Add(new SyntaxSpan(indent, 1, SyntaxTokenKind.Punctuation));
        }

        // Backticks pair up in order: in "use `git` now" the span covers positions 4 to 8,
        // including both backticks. An unclosed backtick colours to the line end. IndexOf at
        // line.Length returns -1, which ends the loop.
        for (var i = line.IndexOf('`'); i >= 0 && i < line.Length; i = line.IndexOf('`', i))
        {
            var close = line.IndexOf('`', i + 1);
            var end = close < 0 ? line.Length : close + 1;
            spans.Add(new SyntaxSpan(i, end - i, SyntaxTokenKind.String));
            i = end;
        }
    }

    private static FrozenDictionary<SyntaxLanguage, Profile> BuildProfiles()
    {
        // The PowerShell and SQL sets ignore case, so SELECT and select both match; all other sets
        // are case-sensitive.
        static FrozenSet<string> Words(string words, bool ignoreCase = false) =>
            words.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToFrozenSet(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        var none = Words(string.Empty);
        // This is the word list shared by the C-family sets; C#, C++ and Java each append their
        // own words to it.
        const string cLike = "if else for while do switch case default break continue return goto try catch finally throw new delete this true false null const static public private protected class struct enum interface namespace using import package extends implements virtual override abstract sealed typeof sizeof";
        var cs = Words(cLike + " as base checked fixed foreach get set init in is lock operator out params readonly ref record required stackalloc unchecked unsafe var void volatile where yield async await event explicit implicit extern internal partial value nameof with when global");
        var csTypes = Words("bool byte sbyte char decimal double float int uint long ulong short ushort object string nint nuint dynamic");
        var cpp = Words(cLike + " auto constexpr template typename inline friend mutable explicit extern register union volatile noexcept nullptr static_cast dynamic_cast reinterpret_cast operator #include #define #ifdef #ifndef #endif #pragma");
        var cppTypes = Words("bool char double float int long short signed unsigned void size_t wchar_t");
        var java = Words(cLike + " final synchronized transient native instanceof throws super assert var record yield void");
        var javaTypes = Words("boolean byte char double float int long short String Object");
        var js = Words("if else for while do switch case default break continue return try catch finally throw new delete this true false null undefined const let var function class extends import export from as async await yield typeof instanceof in of void static get set super with debugger");
        var ts = Words("if else for while do switch case default break continue return try catch finally throw new delete this true false null undefined const let var function class extends implements interface type enum namespace module declare import export from as async await yield typeof instanceof in of keyof readonly public private protected abstract static get set super satisfies");
        var tsTypes = Words("any boolean number string symbol unknown never void object bigint");
        var python = Words("False None True and as assert async await break class continue def del elif else except finally for from global if import in is lambda nonlocal not or pass raise return try while with yield self match case");
        var go = Words("break case chan const continue default defer else fallthrough for func go goto if import interface map package range return select struct switch type var true false nil iota");
        var goTypes = Words("bool byte complex64 complex128 error float32 float64 int int8 int16 int32 int64 rune string uint uint8 uint16 uint32 uint64 uintptr any");
        var rust = Words("as async await break const continue crate dyn else enum extern false fn for if impl in let loop match mod move mut pub ref return self Self static struct super trait true type unsafe use where while");
        var rustTypes = Words("bool char f32 f64 i8 i16 i32 i64 i128 isize str u8 u16 u32 u64 u128 usize String Vec Option Result Box");
        var shell = Words("if then else elif fi for while until do done case esac in function return local export readonly declare unset shift exit echo set source");
        var ps = Words("begin break catch class continue data define do dynamicparam else elseif end enum exit filter finally for foreach from function if in param process return switch throw trap try until using var while", ignoreCase: true);
        var sql = Words("select from where and or not insert into values update set delete create alter drop table view index primary key foreign references join inner left right outer full on group by order having limit offset as distinct union all null is in like between case when then else end exists begin commit rollback transaction default constraint unique", ignoreCase: true);
        var sqlTypes = Words("int integer bigint smallint decimal numeric float real double char varchar nvarchar text date time datetime timestamp boolean bit blob", ignoreCase: true);
        // JSON, YAML, TOML and INI colour only true, false and null as keywords.
        var literals = Words("true false null");
        var css = Words("important");

        string[] slashes = ["//"];
        string[] hash = ["#"];
        // Quote characters are listed per language; JavaScript, TypeScript and Go also treat
        // backticks as strings. CSS has no line comment prefix, and INI accepts both '#' and ';'.
        return new Dictionary<SyntaxLanguage, Profile>
        {
            [SyntaxLanguage.CSharp] = new(slashes, "/*", "*/", "\"'", cs, csTypes, UpperCaseIsType: true),
            [SyntaxLanguage.Cpp] = new(slashes, "/*", "*/", "\"'", cpp, cppTypes, UpperCaseIsType: true),
            [SyntaxLanguage.Java] = new(slashes, "/*", "*/", "\"'", java, javaTypes, UpperCaseIsType: true),
            [SyntaxLanguage.JavaScript] = new(slashes, "/*", "*/", "\"'`", js, none, UpperCaseIsType: true),
            [SyntaxLanguage.TypeScript] = new(slashes, "/*", "*/", "\"'`", ts, tsTypes, UpperCaseIsType: true),
            [SyntaxLanguage.Json] = new(slashes, "/*", "*/", "\"", literals, none, KeySuffix: ':'),
            [SyntaxLanguage.Css] = new([], "/*", "*/", "\"'", css, none),
            [SyntaxLanguage.Yaml] = new(hash, null, null, "\"'", literals, none, KeySuffix: ':'),
            [SyntaxLanguage.Toml] = new(hash, null, null, "\"'", literals, none, KeySuffix: '='),
            [SyntaxLanguage.Ini] = new(["#", ";"], null, null, "\"", literals, none, KeySuffix: '='),
            [SyntaxLanguage.PowerShell] = new(hash, "<#", "#>", "\"'", ps, none),
            [SyntaxLanguage.Shell] = new(hash, null, null, "\"'", shell, none),
            [SyntaxLanguage.Sql] = new(["--"], "/*", "*/", "'\"", sql, sqlTypes),
            [SyntaxLanguage.Python] = new(hash, null, null, "\"'", python, none, UpperCaseIsType: true),
            [SyntaxLanguage.Go] = new(slashes, "/*", "*/", "\"'`", go, goTypes, UpperCaseIsType: true),
            [SyntaxLanguage.Rust] = new(slashes, "/*", "*/", "\"", rust, rustTypes, UpperCaseIsType: true),
        }.ToFrozenDictionary();
    }
}
