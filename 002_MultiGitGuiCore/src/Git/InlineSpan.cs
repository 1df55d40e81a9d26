namespace MultiGitGui.Core.Git;

/// <summary>
/// A span of a line, given by its start and length, together with the kind of change it
/// represents, so two near-identical lines can show <i>what</i> changed rather than only
/// that they differ.
/// </summary>
public sealed record InlineSpan(int Start, int Length, InlineSpanKind Kind);
