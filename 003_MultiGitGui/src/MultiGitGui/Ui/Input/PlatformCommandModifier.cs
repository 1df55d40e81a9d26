using Avalonia.Input;

namespace MultiGitGui.Ui.Input;

/// <summary>
/// One keyboard idiom across desktop OSes: macOS uses ⌘ (Meta); Linux and Windows use Ctrl. This helper
/// replaces ad hoc <see cref="KeyModifiers.Control"/> checks so every surface asks the same question.
/// </summary>
public static class PlatformCommandModifier
{
    /// <summary>Pure matcher for tests and call sites that already hold <paramref name="modifiers"/>.</summary>
    internal static bool HasCommandModifier(KeyModifiers modifiers, bool isMacOs) =>
        isMacOs ? modifiers.HasFlag(KeyModifiers.Meta) : modifiers.HasFlag(KeyModifiers.Control);

    public static bool HasCommandModifier(this KeyModifiers modifiers) =>
        HasCommandModifier(modifiers, OperatingSystem.IsMacOS());

    public static bool HasCommandModifier(KeyEventArgs e) => HasCommandModifier(e.KeyModifiers);

    /// <summary>
    /// True when the command modifier and Alt are both held; extra modifiers such as Shift do not
    /// stop a match.
    /// </summary>
    internal static bool HasCommandAndAlt(KeyModifiers modifiers, bool isMacOs) =>
        HasCommandModifier(modifiers, isMacOs) && modifiers.HasFlag(KeyModifiers.Alt);

    public static bool HasCommandAndAlt(this KeyModifiers modifiers) =>
        HasCommandAndAlt(modifiers, OperatingSystem.IsMacOS());
}
