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

        var strings = new LocalizedStrings(chinese, english);

        Assert.Equal("保存", strings["Save"]);
        Assert.Equal("Close", strings["Close"]);
        Assert.Equal("NoSuchKey", strings["NoSuchKey"]);
    }

    [Fact]
    public void A_language_without_its_table_shows_the_English_text_and_raises_LanguageChanged()
    {
        var english = new LocalizationService();
        english.SetLanguage("en");
        var service = new LocalizationService();
        service.SetLanguage("en");
        var changed = 0;
        service.LanguageChanged += (_, _) => changed++;

        // No Chinese table ships, so every key falls back to the English table.
        service.SetLanguage("zh-Hans");

        Assert.Equal(1, changed);
        Assert.Equal("zh-Hans", service.LanguageId);
        foreach (var key in english.L.Keys)
            Assert.Equal(english.Get(key), service.Get(key));
        Assert.Equal("NoSuchKey", service.Get("NoSuchKey"));
        Assert.Equal("NoSuchKey", service.Format("NoSuchKey", 1));
    }
}
