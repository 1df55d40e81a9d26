namespace MultiGitGui.Core.SyntaxHighlighting;

/// <summary>
/// The colour class of a token. Values run from zero without gaps; viewers index tables by them.
/// </summary>
public enum SyntaxTokenKind
{
    Default,
    Keyword,
    Type,
    String,
    Number,
    Comment,
    Operator,
    Punctuation
}

/// <summary>
/// A run of one line's characters that shares one <see cref="SyntaxTokenKind"/>.
/// </summary>
public readonly record struct SyntaxSpan(int Start, int Length, SyntaxTokenKind Kind);
