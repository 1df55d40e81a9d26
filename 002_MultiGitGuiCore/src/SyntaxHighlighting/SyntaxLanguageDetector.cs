using System.IO;

namespace MultiGitGui.Core.SyntaxHighlighting;

/// <summary>
/// Picks the <see cref="SyntaxLanguage"/> for a file from its extension (or, for a few
/// extension-less names, the name itself).
/// </summary>
public static class SyntaxLanguageDetector
{
    private static readonly Dictionary<string, SyntaxLanguage> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".cs"] = SyntaxLanguage.CSharp, [".csx"] = SyntaxLanguage.CSharp,
        [".c"] = SyntaxLanguage.Cpp, [".h"] = SyntaxLanguage.Cpp, [".cpp"] = SyntaxLanguage.Cpp, [".cc"] = SyntaxLanguage.Cpp,
        [".cxx"] = SyntaxLanguage.Cpp, [".hpp"] = SyntaxLanguage.Cpp, [".hh"] = SyntaxLanguage.Cpp, [".hxx"] = SyntaxLanguage.Cpp,
        [".java"] = SyntaxLanguage.Java,
        [".js"] = SyntaxLanguage.JavaScript, [".mjs"] = SyntaxLanguage.JavaScript, [".cjs"] = SyntaxLanguage.JavaScript, [".jsx"] = SyntaxLanguage.JavaScript,
        [".ts"] = SyntaxLanguage.TypeScript, [".tsx"] = SyntaxLanguage.TypeScript, [".mts"] = SyntaxLanguage.TypeScript, [".cts"] = SyntaxLanguage.TypeScript,
        [".json"] = SyntaxLanguage.Json, [".jsonc"] = SyntaxLanguage.Json,
        [".xml"] = SyntaxLanguage.Xml, [".xaml"] = SyntaxLanguage.Xml, [".axaml"] = SyntaxLanguage.Xml, [".csproj"] = SyntaxLanguage.Xml,
        [".props"] = SyntaxLanguage.Xml, [".targets"] = SyntaxLanguage.Xml, [".config"] = SyntaxLanguage.Xml, [".resx"] = SyntaxLanguage.Xml,
        [".svg"] = SyntaxLanguage.Xml, [".nuspec"] = SyntaxLanguage.Xml,
        [".html"] = SyntaxLanguage.Html, [".htm"] = SyntaxLanguage.Html,
        [".css"] = SyntaxLanguage.Css, [".scss"] = SyntaxLanguage.Css, [".less"] = SyntaxLanguage.Css,
        [".yml"] = SyntaxLanguage.Yaml, [".yaml"] = SyntaxLanguage.Yaml,
        [".toml"] = SyntaxLanguage.Toml,
        [".ini"] = SyntaxLanguage.Ini, [".cfg"] = SyntaxLanguage.Ini, [".editorconfig"] = SyntaxLanguage.Ini, [".gitconfig"] = SyntaxLanguage.Ini,
        [".md"] = SyntaxLanguage.Markdown, [".markdown"] = SyntaxLanguage.Markdown,
        [".ps1"] = SyntaxLanguage.PowerShell, [".psm1"] = SyntaxLanguage.PowerShell, [".psd1"] = SyntaxLanguage.PowerShell,
        [".sh"] = SyntaxLanguage.Shell, [".bash"] = SyntaxLanguage.Shell, [".zsh"] = SyntaxLanguage.Shell,
        [".sql"] = SyntaxLanguage.Sql,
        [".py"] = SyntaxLanguage.Python, [".pyw"] = SyntaxLanguage.Python,
        [".go"] = SyntaxLanguage.Go,
        [".rs"] = SyntaxLanguage.Rust,
    };

    private static readonly Dictionary<string, SyntaxLanguage> ByName = new(StringComparer.OrdinalIgnoreCase)
    {
        [".gitconfig"] = SyntaxLanguage.Ini,
        [".gitmodules"] = SyntaxLanguage.Ini,
        [".editorconfig"] = SyntaxLanguage.Ini,
        [".bashrc"] = SyntaxLanguage.Shell,
        [".profile"] = SyntaxLanguage.Shell,
    };

    /// <summary>PlainText when the path is blank or its extension is unknown.</summary>
    public static SyntaxLanguage Detect(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return SyntaxLanguage.PlainText;
        }

        var name = Path.GetFileName(path);
        if (ByName.TryGetValue(name, out var byName))
        {
            return byName;
        }

        return ByExtension.TryGetValue(Path.GetExtension(name), out var language) ? language : SyntaxLanguage.PlainText;
    }
}
