namespace MultiGitGui.Core.Services;

/// <summary>Everything that affects an operation's outcome except the operator's typed text, captured so staleness is detectable.</summary>
/// <typeparam name="TItem">The repository model the plan describes.</typeparam>
public sealed record PreparedOperation<TItem>
{
    public required IReadOnlyList<RepositoryPlan<TItem>> Plans { get; init; }
    public long InputVersion { get; init; }
    public IReadOnlyList<TItem> Items
    {
        get
        {
            // Builds a fresh list on every read, so callers get a snapshot in plan order that
            // later edits to Plans do not affect.
            List<TItem> result = [];
            result.AddRange(Plans.Select(p => p.Item));
            return [.. result];
        }
    }
}
