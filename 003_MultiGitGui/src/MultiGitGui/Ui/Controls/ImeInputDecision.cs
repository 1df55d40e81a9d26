namespace MultiGitGui.Ui.Controls;

/// <summary>What the IME guard does with one text input.</summary>
internal enum ImeInputAction
{
    Pass,
    Suppress,
    Replace,
}

/// <summary>The guard's verdict; <see cref="Text"/> is the replacement text for <see cref="ImeInputAction.Replace"/>.</summary>
internal readonly record struct ImeInputDecision(ImeInputAction Action, string? Text);
