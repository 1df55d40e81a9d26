using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace MultiGitGui.Ui.Input;

/// <summary>
/// Converts a string value by rendering any platform gesture tokens embedded in it (<c>{{cmd+s}}</c>,
/// <c>{{ctrl}}</c>, <c>{{shift+tab}}</c>, …) with the gestures valid on the current OS. Binding a
/// translation string through this converter keeps a single locale value usable on every platform — e.g.
/// headers that hint at a shortcut show <c>Cmd+S</c> on macOS and <c>Ctrl+S</c> on Linux without splitting
/// the resource per OS.
/// </summary>
/// <remarks>
/// Non-string inputs pass through unchanged, so the converter is safe to apply unconditionally.
/// </remarks>
public sealed class PlatformGestureTextConverter : IValueConverter
{
    /// <summary>Shared instance.</summary>
    public static PlatformGestureTextConverter Instance { get; } = new();

    /// <summary>
    /// The culture argument is not used; token rendering depends only on the current OS.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string text
            ? PlatformKeyGestureText.LocalizeGesturesInText(text)
            : value;

    /// <summary>
    /// The binding is one-way, so converting back is never expected and always throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
