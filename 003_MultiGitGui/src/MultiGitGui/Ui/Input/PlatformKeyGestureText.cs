using System;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Input;

namespace MultiGitGui.Ui.Input;

/// <summary>
/// Gesture labels and .resx text use Windows-style tokens (Ctrl+W). Avalonia's
/// <see cref="KeyGesture"/> formatter applies macOS modifier rules when the OS is macOS.
/// The <c>⌘</c> glyph is only emitted through this helper, never stored directly.
/// </summary>
public static partial class PlatformKeyGestureText
{
    /// <summary>
    /// Only this helper inserts the glyph, so resources and stored gestures keep Windows-style
    /// "Ctrl" text on every platform.
    /// </summary>
    private const string CommandGlyph = "⌘";

    /// <summary>
    /// Display text for a Windows-style gesture or gesture label.
    /// Returns the input unchanged when not on macOS.
    /// </summary>
    public static string FormatDisplay(string? windowsGesture)
    {
        if (string.IsNullOrEmpty(windowsGesture))
        {
            return windowsGesture ?? string.Empty;
        }

        if (!OperatingSystem.IsMacOS())
        {
            return windowsGesture;
        }

        // Parsing then formatting with "p" lets Avalonia produce the macOS modifier symbols and
        // order.
        return KeyGesture.Parse(NormalizeForParse(windowsGesture)).ToString("p", null);
    }

    /// <summary>
    /// Replaces Windows-style gesture tokens inside resx sentences with platform-correct text.
    /// </summary>
    public static string LocalizeGesturesInText(string? text)
    {
        if (string.IsNullOrEmpty(text) || !OperatingSystem.IsMacOS())
        {
            return text ?? string.Empty;
        }

        // Chord gestures before their single-modifier prefixes.
        var result = text.Replace("Ctrl+Alt+↑/↓", "Ctrl+Alt+Up/Ctrl+Alt+Down", StringComparison.Ordinal);
        // Each matched token (e.g. "Ctrl+Shift+K", "F5", "Shift+F5") is reformatted on its own;
        // the prose around it is left as written.
        result = GestureTokenRegex().Replace(result, match =>
        {
            var token = match.Value;
            // Arrow glyphs are turned into key names because KeyGesture.Parse expects names such
            // as "Up", not symbols.
            var localized = token
                .Replace("↑", "Up", StringComparison.Ordinal)
                .Replace("↓", "Down", StringComparison.Ordinal)
                .Replace("←", "Left", StringComparison.Ordinal)
                .Replace("→", "Right", StringComparison.Ordinal);

            try
            {
                return KeyGesture.Parse(NormalizeForParse(localized)).ToString("p", null);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                // A token that does not parse stays as written instead of failing the whole
                // sentence.
                return token;
            }
        });

        // Any "Ctrl" the regex did not match, or that was kept unparsed, still becomes the Command
        // glyph so no Windows modifier text reaches a macOS user.
        return result.Replace("Ctrl", CommandGlyph, StringComparison.Ordinal);
    }

    /// <summary>
    /// Backtick and comma are mapped to the Oem key names so KeyGesture.Parse resolves them; the
    /// comma would otherwise also read as a separator.
    /// </summary>
    private static string NormalizeForParse(string gesture)
    {
        return gesture
            .Replace("`", "OemTilde", StringComparison.Ordinal)
            .Replace(",", "OemComma", StringComparison.Ordinal);
    }

    [GeneratedRegex(
        @"Ctrl(?:\+(?:Shift|Alt))?(?:\+[A-Za-z0-9↑↓←→/]+|\+↑/↓)|F\d+|Shift\+F\d+",
        RegexOptions.CultureInvariant)]
    private static partial Regex GestureTokenRegex();
}
