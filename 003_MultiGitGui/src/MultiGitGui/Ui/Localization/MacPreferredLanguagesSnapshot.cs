namespace MultiGitGui.Ui.Localization;

/// <summary>Whether the AppleLanguages preference could be read, and whether it held any tag.</summary>
internal enum MacPreferredLanguagesReadStatus
{
    Unavailable,
    Empty,
    Available,
}

/// <summary>The AppleLanguages tags in priority order, with how the read went.</summary>
internal sealed record MacPreferredLanguagesSnapshot(
    MacPreferredLanguagesReadStatus Status,
    IReadOnlyList<string> Languages);
