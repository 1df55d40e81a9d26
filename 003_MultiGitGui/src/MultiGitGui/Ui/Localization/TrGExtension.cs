using Avalonia.Data;
using Avalonia.Markup.Xaml;
using MultiGitGui.Ui.Input;

namespace MultiGitGui.Ui.Localization;

/// <summary>
/// Binds to a translated string, like <see cref="TrExtension"/>, but also renders any platform gesture
/// tokens (<c>{{cmd+s}}</c>, <c>{{ctrl}}</c>, …) embedded in the translation as OS-appropriate keycaps — so
/// a single locale value can show <c>Cmd+S</c> on macOS and <c>Ctrl+S</c> on Linux. Use this for shortcut
/// hints in headers and tooltips; keep plain <c>{localization:Tr}</c> for everything else.
/// </summary>
public sealed class TrGExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public TrGExtension()
    {
    }

    public TrGExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // A blank key yields a plain empty string rather than a binding, so no conversion runs.
        if (string.IsNullOrWhiteSpace(Key))
            return string.Empty;

        // The converter runs on every refresh, so gesture tokens are rendered again after each
        // language switch.
        return new Binding
        {
            Path = $"L[{Key}]",
            Source = Loc.Instance,
            Mode = BindingMode.OneWay,
            Converter = PlatformGestureTextConverter.Instance
        };
    }
}
