using System.Collections.Immutable;
using MultiGitGui.Core.SyntaxHighlighting;

namespace MultiGitGui.DiffTool.Viewer;

/// <summary>A rendered line of the read-only viewer: gutter number + plain text + coloured spans.</summary>
public sealed record ViewerLine(string Number, string Text, ImmutableArray<SyntaxSpan> Spans);
