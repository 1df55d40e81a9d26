/*
 * Runs an async body over every item with bounded concurrency, returning results in input order
 * because each iteration fills only its own array slot.
 */
namespace MultiGitGui.Core.Services;

/// <summary>Fixed parallelism for per-repository work; per-repository serialization is the client's concern, not this service's.</summary>
public static class ParallelWork
{
    public static async Task<TResult[]> MapAsync<TItem, TResult>(
        IReadOnlyList<TItem> items,
        int maxDegreeOfParallelism,
        Func<TItem, CancellationToken, Task<TResult>> body,
        CancellationToken cancellationToken)
    {
        TResult[] results = new TResult[items.Count];
        // Returning early also spares Math.Clamp a maximum of 0, which is below its minimum and
        // throws.
        if (items.Count is 0) return results;

        // A request of 0 runs one at a time; a request of 64 over 3 items becomes 3.
        ParallelOptions options = new()
        {
            MaxDegreeOfParallelism = Math.Clamp(maxDegreeOfParallelism, 1, items.Count),
            CancellationToken = cancellationToken
        };

        await Parallel.ForEachAsync(Enumerable.Range(0, items.Count), options, async (index, token) =>
        {
            results[index] = await body(items[index], token);
        });

        return results;
    }
}
