namespace MultiGitGui.Ui.Localization;

/// <summary>One entry of the language picker; a null <see cref="Id"/> follows the system language.</summary>
public sealed record LanguageOption(string? Id, string DisplayName);
