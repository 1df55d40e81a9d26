using System.Windows.Input;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// A command that can appear in the command palette. Commands bound later — once actions exist —
/// register here without any change to the palette itself.
/// </summary>
/// <param name="Id">A stable identifier.</param>
/// <param name="LocalizationKey">The UiText key of the command's name.</param>
/// <param name="GestureText">The keyboard gesture displayed next to the command, optional.</param>
/// <param name="Command">The command to execute.</param>
/// <param name="IsAvailable">Whether the command currently applies; defaults to the command's own CanExecute.</param>
public sealed record PaletteCommand(
    string Id,
    string LocalizationKey,
    string? GestureText,
    ICommand Command,
    Func<bool>? IsAvailable = null)
{
    /// <summary>Gets whether the command currently applies.</summary>
    public bool Available => IsAvailable?.Invoke() ?? Command.CanExecute(null);
}

/// <summary>A palette command together with its display name, gesture and match score.</summary>
/// <param name="Command">The underlying command.</param>
/// <param name="DisplayName">The localized display name.</param>
/// <param name="GestureText">The gesture text, if any.</param>
/// <param name="Score">The match score — higher is better; 0 means no match.</param>
public sealed record PaletteMatch(PaletteCommand Command, string DisplayName, string? GestureText, int Score);
