/*
 * Small enums naming pull strategies, push modes and kinds of inline diff span.
 */
namespace MultiGitGui.Core.Git;

public enum PullStrategy
{
    Configured,
    Merge,
    Rebase,
    FastForwardOnly
}

public enum PushMode
{
    Direct,
    Review
}

public enum InlineSpanKind
{
    Unchanged,
    Changed,
    Search
}
