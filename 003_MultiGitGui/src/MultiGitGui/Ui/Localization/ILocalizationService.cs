using System.ComponentModel;
using System.Globalization;

namespace MultiGitGui.Ui.Localization;

/// <summary>
/// Localized text for views and view models. <see cref="L"/> is replaced by a new snapshot on every
/// language switch, so bindings over it refresh; code lookups go through <see cref="Get"/> and
/// <see cref="Format"/>.
/// </summary>
public interface ILocalizationService : INotifyPropertyChanged
{
    LocalizedStrings L { get; }

    /// <summary>The stored language ID; null follows the operating system language.</summary>
    string? LanguageId { get; }

    CultureInfo Culture { get; }

    IReadOnlyList<LanguageOption> AvailableLanguages { get; }

    event EventHandler? LanguageChanged;

    void SetLanguage(string? languageId);

    string Get(string key);

    string Format(string key, params object[] args);
}
