/*
 * Compares what the code and markup of the four parts look up with what is defined. Localization
 * keys are pulled from source and markup files by regex and must exist in the English string table
 * embedded in the MultiGitGui.Ui assembly. Resource references in markup must match an x:Key in
 * the theme and style folders or in the same file. Files are found by walking up to the solution
 * file, and each missing key is reported with its file name.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MultiGitGui.Tests;

/// <summary>
/// The strings table and the base resources against what the four parts' code and markup look up.
/// </summary>
public class StringsAndResourcesTests
{
    private static readonly string[] Parts =
        ["001_MultiGitGuiApp", "002_MultiGitGuiCore", "003_MultiGitGui", "004_MultiGitGuiDiffTool"];

    /// <summary>
    /// Only locates Get and Format calls on these receivers; the keys themselves are taken from the
    /// first argument by FirstArgument and KeyLiteral.
    /// </summary>
    private static readonly Regex LocCall = new(@"\b(?:Loc|[lL]ocalization|loc|Instance)\.(Get|Format)\(");
    /// <summary>
    /// Catches a key passed as a plain string to the Tr or TrG extension constructed in C#.
    /// </summary>
    private static readonly Regex TrCall = new(@"\bnew Tr(?:G)?Extension\(\s*""(\w+)""");
    /// <summary>
    /// Matches markup such as a Tr, TrG or Localize extension with the key given directly or as
    /// Key=Name; group 1 is the key.
    /// </summary>
    private static readonly Regex MarkupTr = new(@"\{\w+:(?:TrG?|Localize)\s+(?:Key\s*=\s*)?(\w+)\s*\}");
    // A literal followed by + is the prefix of a key built at run time, not a key.
    private static readonly Regex KeyLiteral = new(@"(?<![$@])""([A-Z]\w*)""(?!\s*\+)|ResourceKey\.(\w+)");
    private static readonly Regex ResourceRef = new(@"\{(?:StaticResource|DynamicResource)\s+(\w+)\s*\}");
    private static readonly Regex XKey = new(@"x:Key=""(\w+)""");

    [Fact]
    public void Every_localization_key_in_the_code_and_markup_is_in_Strings_en_json()
    {
        // The resource name is the assembly's namespace followed by the file's folder path joined
        // with dots.
        using var stream = Assembly.Load("MultiGitGui.Ui").GetManifestResourceStream(
            "MultiGitGui.Ui.src.MultiGitGui.Ui.Localization.Strings.en.json");
        Assert.NotNull(stream);
        var table = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;

        var missing = new SortedSet<string>();
        foreach (var file in SourceFiles("*.cs", "*.axaml"))
        {
            var text = File.ReadAllText(file);
            // Markup files use the markup pattern and C# files the constructor pattern, while the
            // Get and Format scan below runs on both.
            var markup = file.EndsWith(".axaml") ? MarkupTr.Matches(text) : TrCall.Matches(text);
            var keys = markup.Select(m => m.Groups[1].Value).ToList();
            foreach (Match call in LocCall.Matches(text))
            {
                // The key is the first argument; a ternary or switch there names several keys.
                var argument = FirstArgument(text, call.Index + call.Length);
                keys.AddRange(KeyLiteral.Matches(argument).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value));
            }

            // Keys are reported as key plus file name, and the sorted set drops repeats and orders
            // the failure message.
            missing.UnionWith(keys.Where(key => !table.ContainsKey(key)).Select(key => $"{key} ({Path.GetFileName(file)})"));
        }

        Assert.Empty(missing);
    }

    [Fact]
    public void Every_resource_key_in_the_markup_is_defined()
    {
        var root = RepositoryRoot();
        var ui = Path.Combine(root, "003_MultiGitGui", "src", "MultiGitGui", "Ui");
        var defined = Directory.GetFiles(Path.Combine(ui, "Themes"), "*.axaml")
            .Concat(Directory.GetFiles(Path.Combine(ui, "Styles"), "*.axaml"))
            .SelectMany(file => XKey.Matches(File.ReadAllText(file)).Select(m => m.Groups[1].Value))
            .ToHashSet();

        var missing = new SortedSet<string>();
        foreach (var file in SourceFiles("*.axaml"))
        {
            var text = File.ReadAllText(file);
            // A key defined in the file that uses it counts as defined as well.
            var local = XKey.Matches(text).Select(m => m.Groups[1].Value).ToHashSet();
            missing.UnionWith(ResourceRef.Matches(text)
                .Select(m => m.Groups[1].Value)
                .Where(key => !defined.Contains(key) && !local.Contains(key))
                .Select(key => $"{key} ({Path.GetFileName(file)})"));
        }

        Assert.Empty(missing);
    }

    /// <summary>Text of the call's first argument, from just after its opening parenthesis.</summary>
    private static string FirstArgument(string text, int start)
    {
        // depth counts brackets opened inside the argument. For Get(flag ? "A" : "B", x) the scan
        // starts after the opening parenthesis and stops at the comma at depth 0, returning the
        // ternary, where KeyLiteral then finds A and B.
        var depth = 0;
        for (var i = start; i < text.Length; i++)
        {
            switch (text[i])
            {
                case '"':
                    // Skips the whole string literal, and the character after each backslash, so
                    // commas or brackets inside text do not end the argument.
                    while (++i < text.Length && text[i] != '"')
                        if (text[i] == '\\') i++;
                    break;
                case '(' or '[' or '{':
                    depth++;
                    break;
                // A closing bracket at depth 0 is the call's own closing parenthesis, so the call
                // has a single argument.
                case ')' or ']' or '}' when depth == 0:
                    return text[start..i];
                case ')' or ']' or '}':
                    depth--;
                    break;
                case ',' when depth == 0:
                    return text[start..i];
            }
        }

        // Text that ends before the argument closes yields everything from start onward.
        return text[start..];
    }

    /// <summary>The parts' source and markup, without build output and 003's decompiled themes.</summary>
    private static IEnumerable<string> SourceFiles(params string[] patterns)
    {
        var root = RepositoryRoot();
        // Paths are compared with forward slashes, so these segments also match Windows paths.
        var skip = new[] { "/bin/", "/obj/", "003_MultiGitGui/src/CompiledAvaloniaXaml/" };
        return Parts
            .SelectMany(part => patterns.SelectMany(p => Directory.EnumerateFiles(Path.Combine(root, part), p, SearchOption.AllDirectories)))
            .Where(file => !skip.Any(s => file.Replace('\\', '/').Contains(s)));
    }

    private static string RepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until a folder holds MultiGitGui.sln.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "MultiGitGui.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("MultiGitGui.sln not found above " + AppContext.BaseDirectory);
    }
}
