using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace MultiGitGui.Ui.Localization;

/// <summary>
/// Binds to a translated string: usage is <c>{localization:Tr Key=MainMenu}</c>. Because
/// <see cref="Loc.Instance"/> exposes <c>L</c> as a property we can bind `L[key]` directly off it. The binding
/// refreshes automatically when the language changes, since the active <see cref="LocalizedStrings"/> table is
/// replaced (it is a distinct object per language) and each binding re-reads it.
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public TrExtension()
    {
    }

    public TrExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // A blank key yields a plain empty string rather than a binding.
        if (string.IsNullOrWhiteSpace(Key))
            return string.Empty;

        // The path re-evaluates when L is replaced, so each element follows language switches
        // without subscribing to events.
        return new Binding
        {
            Path = $"L[{Key}]",
            Source = Loc.Instance,
            Mode = BindingMode.OneWay
        };
    }
}
