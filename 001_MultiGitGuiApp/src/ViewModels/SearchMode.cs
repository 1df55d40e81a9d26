using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

/// <summary>What the search screen looks for.</summary>
public enum SearchMode
{
    CommitMessage,
    Author,
    Sha,
    Content,
    Filename,
}

/// <summary>A search mode with the localization key of its label.</summary>
public sealed record SearchModeOption(SearchMode Mode, string LabelKey)
{
    public string Label => Loc.Get(LabelKey);
}
