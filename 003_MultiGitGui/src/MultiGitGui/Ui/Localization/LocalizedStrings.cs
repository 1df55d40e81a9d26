using System.Collections.Concurrent;
using System.Collections.Frozen;

namespace MultiGitGui.Ui.Localization;

/// <summary>
/// Immutable snapshot of the active language table. Indexing it is a bag-lookup by key
/// (<c>Loc.Instance.L["MainMenu"]</c>); because it is a distinct object per language, { Binding } markup over
/// it refreshes whenever <c>LocalizationService.L</c> is swapped for a new snapshot — no per-binding wiring
/// needed. A missing key falls back to English, then to the key itself (so a mistyped key is visibly wrong).
/// </summary>
public sealed class LocalizedStrings
{
    private readonly FrozenDictionary<string, string> _values;
    private readonly FrozenDictionary<string, string> _fallback;

    /// <summary>
    /// The fallback table is consulted only after the active table misses; for English both
    /// arguments are the same table.
    /// </summary>
    internal LocalizedStrings(FrozenDictionary<string, string> values, FrozenDictionary<string, string> fallback)
    {
        _values = values;
        _fallback = fallback;
    }

    /// <summary>Every key defined by this language's table.</summary>
    public IEnumerable<string> Keys => _values.Keys;

    public bool ContainsKey(string key) => _values.ContainsKey(key);

    public string this[string key]
    {
        get
        {
            // An empty or null key yields an empty string rather than touching either table or the
            // missing-key set.
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            if (_values.TryGetValue(key, out var value))
                return value;

            if (_fallback.TryGetValue(key, out value))
                return value;

            // Only absent keys are recorded here, once each; the ordinal comparer keeps keys
            // differing in case as separate entries.
            MissingKeys.TryAdd(key, 0);
            return key;
        }
    }

    /// <summary>Keys queried but absent from every loaded table.</summary>
    private static readonly ConcurrentDictionary<string, byte> MissingKeys = new(StringComparer.Ordinal);
}
