using System.IO;

namespace MultiGitGui.Core.SyntaxHighlighting;

/// <summary>
/// Picks the <see cref="SyntaxLanguage"/> for a file from its extension.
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
        [".gitmodules"] = SyntaxLanguage.Ini,
        [".md"] = SyntaxLanguage.Markdown, [".markdown"] = SyntaxLanguage.Markdown,
        [".ps1"] = SyntaxLanguage.PowerShell, [".psm1"] = SyntaxLanguage.PowerShell, [".psd1"] = SyntaxLanguage.PowerShell,
        [".sh"] = SyntaxLanguage.Shell, [".bash"] = SyntaxLanguage.Shell, [".zsh"] = SyntaxLanguage.Shell, [".bashrc"] = SyntaxLanguage.Shell,
        [".sql"] = SyntaxLanguage.Sql,
        [".py"] = SyntaxLanguage.Python, [".pyw"] = SyntaxLanguage.Python,
        [".go"] = SyntaxLanguage.Go,
        [".rs"] = SyntaxLanguage.Rust,
    };

    /// <summary>PlainText when the path is blank or its extension is unknown.</summary>
    public static SyntaxLanguage Detect(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return SyntaxLanguage.PlainText;
        }

        // A dot file such as ".gitmodules" is its own extension.
        return ByExtension.TryGetValue(Path.GetExtension(path), out var language) ? language : SyntaxLanguage.PlainText;
    }
}
