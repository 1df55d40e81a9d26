/*
 * Tests the localization lookup. LocalizedStrings resolves a key through an active table with an
 * English fallback. LocalizationService switches tables and raises LanguageChanged once per
 * switch. The second test also checks that the Chinese table has exactly the English keys, with
 * the same placeholders for each key.
 */
using System.Collections.Frozen;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Tests;

public class LocalizationTests
{
    [Fact]
    public void A_key_resolves_in_the_active_table_then_in_English_then_to_itself()
    {
        var english = new Dictionary<string, string> { ["Save"] = "Save", ["Close"] = "Close" }
            .ToFrozenDictionary(StringComparer.Ordinal);
        var chinese = new Dictionary<string, string> { ["Save"] = "保存" }
            .ToFrozenDictionary(StringComparer.Ordinal);

        // Active table first, fallback second: "Save" comes from chinese, "Close" exists only in
        // english, and "NoSuchKey" is in neither, so the key text itself comes back.
        var strings = new LocalizedStrings(chinese, english);

        Assert.Equal("保存", strings["Save"]);
        Assert.Equal("Close", strings["Close"]);
        Assert.Equal("NoSuchKey", strings["NoSuchKey"]);
    }

    [Fact]
    public void Choosing_zh_Hans_shows_the_Chinese_table_with_the_English_placeholders_and_English_switches_back()
    {
        var english = new LocalizationService();
        english.SetLanguage("en");
        var service = new LocalizationService();
        service.SetLanguage("en");
        var changed = 0;
        service.LanguageChanged += (_, _) => changed++;

        service.SetLanguage("zh-Hans");

        Assert.Equal(1, changed);
        Assert.Equal("取消", service.Get("Cancel"));
        // Sorted key lists are compared, so a key that is missing from or extra in the Chinese
        // table fails however the tables are ordered.
        Assert.Equal(english.L.Keys.Order(), service.L.Keys.Order());
        foreach (var key in english.L.Keys)
            Assert.Equal(Placeholders(english.Get(key)), Placeholders(service.Get(key)));

        service.SetLanguage("en");

        Assert.Equal("Cancel", service.Get("Cancel"));
    }

    /// <summary>
    /// Collects each brace-delimited token such as "{0}" or "{count}", sorted, so a translation may
    /// reorder its placeholders but may not drop or rename them.
    /// </summary>
    private static string[] Placeholders(string text) =>
        System.Text.RegularExpressions.Regex.Matches(text, @"\{[^}]*\}").Select(m => m.Value).Order().ToArray();
}
