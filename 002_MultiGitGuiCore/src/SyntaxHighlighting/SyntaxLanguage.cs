namespace MultiGitGui.Core.SyntaxHighlighting;

/// <summary>
/// Source languages understood by the read-only change viewer.
/// </summary>
public enum SyntaxLanguage
{
    /// <summary>
    /// PlainText is the first member and so the default value, meaning no highlighting when a
    /// language is not set.
    /// </summary>
    PlainText,
    CSharp,
    Cpp,
    Java,
    JavaScript,
    TypeScript,
    Json,
    Xml,
    Html,
    Css,
    Yaml,
    Toml,
    Ini,
    Markdown,
    PowerShell,
    Shell,
    Sql,
    Python,
    Go,
    Rust
}
