/*
 * Loads the English and Simplified Chinese string tables from embedded JSON resources at
 * construction. It picks the active table from a stored language ID or, when none is set, from the
 * system's preferred languages, and exposes it as a LocalizedStrings snapshot in L. SetLanguage is
 * the single path that changes this state: it resolves the ID and swaps the active table and
 * culture. Only when something changed does it publish a new snapshot, rebuild the language list
 * and raise property and LanguageChanged notifications. Get and Format read through L, so lookups
 * fall back to English and then to the key.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MultiGitGui.Ui.Localization;

public sealed class LocalizationService : ObservableObject, ILocalizationService
{
    private const string DefaultLanguage = "en";
    private const string ChineseLanguage = "zh-Hans";
    /// <summary>
    /// Returned for any table that cannot be loaded, so a missing or broken resource makes lookups
    /// fall through to English and then to the key instead of failing.
    /// </summary>
    private static readonly FrozenDictionary<string, string> Empty = FrozenDictionary<string, string>.Empty;
    /// <summary>
    /// Comments and trailing commas are tolerated in the resource files; a duplicated key makes
    /// deserialization throw, which LoadTable turns into an empty table for that whole language.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        AllowDuplicateProperties = false
    };

    private readonly FrozenDictionary<string, string> _english;
    /// <summary>
    /// Keyed by table ID case-insensitively, so a differently cased ID still finds its table; any
    /// resolved ID not present here makes SetLanguage fall back to English.
    /// </summary>
    private readonly Dictionary<string, FrozenDictionary<string, string>> _tables =
        new(StringComparer.OrdinalIgnoreCase);
    private LocalizedStrings _strings;
    private FrozenDictionary<string, string> _active;
    /// <summary>
    /// The ID as normalized from the caller, where null means follow the system; the table actually
    /// in use is tracked separately by _active.
    /// </summary>
    private string? _languageId;
    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    public IReadOnlyList<LanguageOption> AvailableLanguages { get; private set; } = [];

    public LocalizationService()
    {
        _english = LoadTable(DefaultLanguage);
        _tables[DefaultLanguage] = _english;
        _tables[ChineseLanguage] = LoadTable(ChineseLanguage);

        // _active and _strings must hold values before SetLanguage runs, because it compares
        // against _active and replaces _strings.
        _active = _english;
        _strings = new LocalizedStrings(_english, _english);

        // Follow the operating system language until the persisted setting is applied.
        SetLanguage(null);
        // Needed even when SetLanguage returned early: a system that resolves to English leaves
        // both table and ID unchanged, so no list would be built otherwise.
        RefreshAvailableLanguages();
    }

    public LocalizedStrings L
    {
        get => _strings;
        private set => SetProperty(ref _strings, value);
    }

    public string? LanguageId => _languageId;

    public CultureInfo Culture => _culture;

    public event EventHandler? LanguageChanged;

    public void SetLanguage(string? languageId)
    {
        var normalized = Normalize(languageId);
        var resolved = normalized ?? ResolveFromSystem();

        if (!_tables.TryGetValue(resolved, out var table))
        {
            table = _english;
            resolved = DefaultLanguage;
        }

        // Both checks matter: switching from null (system, resolving to English) to "en" keeps the
        // same table but changes the ID, so listeners are still notified.
        var changed = !ReferenceEquals(table, _active) || _languageId != normalized;

        _languageId = normalized;
        _active = table;
        // The culture is assigned before the change check, so it is current even when no
        // notification follows.
        _culture = CreateCulture(resolved);

        if (!changed)
            return;

        // L must be replaced before RefreshAvailableLanguages, whose system-entry label is read
        // through Get and thus from the new table.
        L = new LocalizedStrings(table, _english);
        RefreshAvailableLanguages();

        OnPropertyChanged(nameof(LanguageId));
        OnPropertyChanged(nameof(Culture));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string Get(string key) => L[key];

    public string Format(string key, params object[] args)
    {
        var template = L[key];
        // With no arguments the template is returned as stored, so literal braces in it are never
        // interpreted.
        if (args.Length == 0)
            return template;

        try
        {
            return string.Format(_culture, template, args);
        }
        catch (FormatException)
        {
            // A template whose placeholders don't match the arguments, e.g. "{2}" with two
            // arguments, yields the raw template instead of an exception.
            return template;
        }
    }

    /// <summary>
    /// Collapses a stored language ID to a supported translation table. Matching is case-insensitive prefix
    /// matching: any ID starting with <c>zh</c> maps to Simplified Chinese, every other non-empty ID to English.
    /// Returns <c>null</c> only for an unset value.
    /// </summary>
    private static string? Normalize(string? languageId)
    {
        // `null`/empty is the one recognised "follow the system language" value, not an unrecognised one.
        if (string.IsNullOrWhiteSpace(languageId))
            return null;

        // Example: " zh-TW " trims to "zh-TW" and maps to zh-Hans, while "fr" maps to en; unlike
        // MapTagToLanguage, this does not treat Traditional Chinese tags separately.
        return languageId.Trim().StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? ChineseLanguage
            : DefaultLanguage;
    }

    /// <summary>
    /// Maps the user's preferred language tags, in priority order, to the first supported table ID, or
    /// <c>null</c> when no tag can be matched to one.
    /// </summary>
    internal static string? ResolveFromPreferredLanguages(IReadOnlyList<string> tags)
    {
        // Tags are tried in order and unrecognised ones skipped, e.g. ["fr-FR", "zh_CN.UTF-8"]
        // gives zh-Hans from the second tag.
        foreach (var tag in tags)
        {
            var languageId = MapTagToLanguage(tag);
            if (languageId is not null)
                return languageId;
        }

        return null;
    }

    private static string ResolveFromSystem() =>
        ResolveFromPreferredLanguages(GatherPreferredLanguageTags()) ?? DefaultLanguage;

    private static List<string> GatherPreferredLanguageTags()
    {
        var tags = new List<string>();

        if (OperatingSystem.IsMacOS())
        {
            try
            {
                tags.AddRange(MacPreferredLanguages.Read());
            }
            catch
            {
                // AppleLanguages is advisory only; fall through to environment and culture detection.
            }

            // Desktop macOS launches (Finder/Dock) carry a minimal environment with no LANG, so AppleLanguages
            // above remains the primary signal — but when the environment does supply a locale, prefer it over
            // the culture fallback.
            AddEnvironmentLanguageTag(tags, "LANG");
            // LANG is appended before LC_ALL, so it is tried first.
            AddEnvironmentLanguageTag(tags, "LC_ALL");
        }

        // The UI culture comes last on macOS and is the only source on other systems; an empty
        // name, as for the invariant culture, maps to nothing, leaving ResolveFromSystem to choose
        // English.
        tags.Add(CultureInfo.CurrentUICulture.Name);
        return tags;
    }

    private static void AddEnvironmentLanguageTag(List<string> tags, string variable)
    {
        var raw = Environment.GetEnvironmentVariable(variable);
        if (!string.IsNullOrWhiteSpace(raw))
            tags.Add(raw!);
    }

    private static string? MapTagToLanguage(string rawTag)
    {
        var tag = NormalizeLanguageTag(rawTag);
        if (string.IsNullOrEmpty(tag))
            return null;

        // Only Simplified Chinese has a table, so Traditional-script tags and Taiwan, Hong Kong or
        // Macau region tags map to English: "zh-Hant-HK" gives en, "zh-CN" gives zh-Hans.
        if (tag.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return tag.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                   tag.EndsWith("-TW", StringComparison.OrdinalIgnoreCase) ||
                   tag.EndsWith("-HK", StringComparison.OrdinalIgnoreCase) ||
                   tag.EndsWith("-MO", StringComparison.OrdinalIgnoreCase)
                ? DefaultLanguage
                : ChineseLanguage;
        }

        if (tag.StartsWith(DefaultLanguage, StringComparison.OrdinalIgnoreCase))
            return DefaultLanguage;

        // Any other language, e.g. "de-DE" or a POSIX "C" locale, yields null so the next tag is
        // tried.
        return null;
    }

    /// <summary>Strips POSIX locale modifiers (e.g. <c>zh_CN.UTF-8</c> → <c>zh-CN</c>).</summary>
    private static string NormalizeLanguageTag(string rawTag)
    {
        var value = rawTag.Trim();
        var encodingModifier = value.IndexOf('.');
        if (encodingModifier >= 0)
            value = value[..encodingModifier];

        // Example: "zh_CN.UTF-8" is cut at the dot to "zh_CN" and becomes "zh-CN"; a modifier
        // introduced by "@" is left in place.
        return value.Replace('_', '-');
    }

    private static CultureInfo CreateCulture(string languageId)
    {
        try
        {
            return CultureInfo.GetCultureInfo(languageId);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }

    private void RefreshAvailableLanguages()
    {
        // The first entry has a null ID, which SetLanguage treats as follow the system; its label
        // is localized while the two language names stay in their own script.
        AvailableLanguages =
        [
            new LanguageOption(null, Get("LanguageSystem")),
            new LanguageOption(DefaultLanguage, "English"),
            new LanguageOption(ChineseLanguage, "简体中文")
        ];
        OnPropertyChanged(nameof(AvailableLanguages));
    }

    /// <summary>
    /// A missing resource, a null stream, null or empty JSON and malformed JSON all return Empty
    /// instead of letting a JsonException reach the constructor.
    /// </summary>
    private static FrozenDictionary<string, string> LoadTable(string languageId)
    {
        var assembly = typeof(LocalizationService).Assembly;
        var resourceName = FindResourceName(assembly, languageId);
        if (resourceName is null)
            return Empty;

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
            return Empty;

        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(stream, JsonOptions);
            if (map is null || map.Count == 0)
                return Empty;

            // Keys are compared ordinally and thus case-sensitively, unlike the case-insensitive
            // table IDs.
            return map.ToFrozenDictionary(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return Empty;
        }
    }

    private static string? FindResourceName(Assembly assembly, string languageId)
    {
        // Matching by suffix ignores the resource's namespace prefix; the first resource name
        // ending with it is used.
        var suffix = $"Strings.{languageId}.json";
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return name;
        }

        return null;
    }
}
