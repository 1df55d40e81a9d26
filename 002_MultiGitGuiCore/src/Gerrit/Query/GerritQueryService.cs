/*
 * Reads Gerrit changes and accounts through a gateway and keeps small local caches in front of it.
 * The gateway comes from a test override if one is set, otherwise from the factory, and it is
 * resolved again on every call. Capabilities found by probing decide how preset queries are built.
 * Change details sit in a cache capped at fifty entries and ordered by last use. Account searches
 * are cached by their trimmed text.
 */
using MultiGitGui.Core.Gerrit;

namespace MultiGitGui.Core.Gerrit.Query;

public sealed class GerritQueryService
{
    private readonly IGerritGatewayFactory _gatewayFactory;
    /// <summary>
    /// When SetGatewayForTesting sets this, the factory is skipped. Passing null returns to factory
    /// use.
    /// </summary>
    private IGerritGateway? _gatewayOverride;
    private const int MaxDetailCache = 50;
    private int _generation;
    /// <summary>
    /// Attention support is assumed until ProbeCapabilitiesAsync says otherwise.
    /// </summary>
    private GerritCapabilities _capabilities = new() { IsAttentionSupported = true };
    /// <summary>
    /// Details live in this dictionary, and their order of use is tracked by the list and node map
    /// under _lruGate. All three must stay in step.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, GerritChangeInfo> _detailCache = new();
    private readonly LinkedList<int> _lruList = [];
    private readonly Dictionary<int, LinkedListNode<int>> _lruNodes = [];
    private readonly object _lruGate = new();
    private readonly Dictionary<string, IReadOnlyList<GerritAccountInfo>> _accountCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _accountGate = new();

    public GerritQueryService(IGerritGatewayFactory gatewayFactory)
    {
        _gatewayFactory = gatewayFactory;
    }

    public void SetGatewayForTesting(IGerritGateway? gateway) => _gatewayOverride = gateway;

    /// <summary>
    /// Throws a BadRequest GerritException when the factory returns null and no override is set.
    /// </summary>
    private IGerritGateway Gateway => _gatewayOverride ?? _gatewayFactory.CreateIfConfigured()
        ?? throw new GerritException(new GerritFailure
        {
            Kind = GerritFailureKind.BadRequest,
            Message = "Gerrit not configured"
        }, null, null);

    public GerritCapabilities Capabilities => _capabilities;

    public async Task<GerritCapabilities> ProbeCapabilitiesAsync(CancellationToken ct)
    {
        try
        {
            _capabilities = await Gateway.ProbeCapabilitiesAsync(ct).ConfigureAwait(false);
        }
        catch (GerritException ex) when (ex.Failure.Kind == GerritFailureKind.BadRequest)
        {
            _capabilities.IsAttentionSupported = false;
        }
        return _capabilities;
    }

    public Task<(IReadOnlyList<GerritChangeInfo> Changes, bool More)> QueryAsync(
        GerritPreset preset,
        string? customQuery,
        int start,
        CancellationToken ct,
        bool onlyOpen = false)
    {
        var query = GerritPresetQueries.Build(
            preset,
            customQuery,
            _capabilities.IsAttentionSupported,
            onlyOpen);

        // An empty or blank built query returns no changes and More=false without calling the
        // gateway.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Task.FromResult<(IReadOnlyList<GerritChangeInfo>, bool)>(
                (Array.Empty<GerritChangeInfo>(), false));
        }
        return Gateway.QueryChangesAsync(query, start, ct);
    }

    public Task<(IReadOnlyList<GerritChangeInfo> Changes, bool More)> QueryRawAsync(
        string query,
        int start,
        CancellationToken ct) =>
        Gateway.QueryChangesAsync(query, start, ct);

    public async Task<GerritChangeInfo> GetDetailAsync(int changeNumber, int generation, CancellationToken ct)
    {
        // A cache hit also moves the change to the most recently used end of the list.
        if (_detailCache.TryGetValue(changeNumber, out var cached))
        {
            TouchLru(changeNumber);
            return cached;
        }

        var detail = await Gateway.GetChangeWithDetailAsync(changeNumber, ct).ConfigureAwait(false);
        _detailCache[changeNumber] = detail;
        TouchLru(changeNumber);
        return detail;
    }

    private void TouchLru(int changeNumber)
    {
        lock (_lruGate)
        {
            if (_lruNodes.TryGetValue(changeNumber, out var node))
            {
                _lruList.Remove(node);
                _lruList.AddLast(node);
                return;
            }
            // A new entry goes at the newest end of the list. Entries are then dropped from the
            // oldest end until the count is at most fifty. For example, adding a 51st change
            // removes the first node, its map entry and its cached detail.
            var newNode = _lruList.AddLast(changeNumber);
            _lruNodes[changeNumber] = newNode;
            while (_lruList.Count > MaxDetailCache)
            {
                var oldest = _lruList.First;
                if (oldest is null) break;
                _lruList.RemoveFirst();
                _lruNodes.Remove(oldest.Value);
                _detailCache.TryRemove(oldest.Value, out _);
            }
        }
    }

    /// <summary>
    /// This is a thread-safe increment. CurrentGeneration reads the field without locking.
    /// </summary>
    public int NextGeneration() => Interlocked.Increment(ref _generation);

    public int CurrentGeneration => _generation;

    public void InvalidateDetail(int changeNumber)
    {
        _detailCache.TryRemove(changeNumber, out _);
        lock (_lruGate)
        {
            // The detail is removed from the dictionary first. The lock then keeps the list and
            // map consistent with each other.
            if (_lruNodes.Remove(changeNumber, out var node))
                _lruList.Remove(node);
        }
    }

    public void ClearDetailCache()
    {
        _detailCache.Clear();
        lock (_lruGate)
        {
            _lruList.Clear();
            _lruNodes.Clear();
        }
    }

    public bool TryGetCachedDetail(int changeNumber, out GerritChangeInfo? detail) =>
        _detailCache.TryGetValue(changeNumber, out detail);

    public async Task<IReadOnlyList<GerritAccountInfo>> SearchAccountsAsync(string? query, CancellationToken ct)
    {
        // Input that is null, blank or shorter than two characters after trimming returns empty at
        // once. For example, " a " gives empty, while " ab " searches for "ab".
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2)
            return Array.Empty<GerritAccountInfo>();

        var trimmed = query.Trim();
        lock (_accountGate)
        {
            if (_accountCache.TryGetValue(trimmed, out var cached))
                return cached;
        }

        // Accounts whose AccountId is 0 are left out before caching.
        var accounts = (await Gateway.SearchAccountsAsync(trimmed, ct).ConfigureAwait(false))
            .Where(a => a.AccountId != 0)
            .ToList();

        lock (_accountGate)
        {
            // Once 100 entries are cached, one key is removed before the new one is stored, which
            // keeps the count at 100.
            if (_accountCache.Count >= 100)
            {
                var firstKey = _accountCache.Keys.First();
                _accountCache.Remove(firstKey);
            }
            _accountCache[trimmed] = accounts;
        }
        return accounts;
    }

    public bool IsAttentionSupported => _capabilities.IsAttentionSupported;
}
