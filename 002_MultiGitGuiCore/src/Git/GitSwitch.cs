namespace MultiGitGui.Core.Git;

/// <summary>
/// A tri-state git option: Default (also called Inherit) passes no flag, so git's own
/// configuration decides; Enable and Disable pass the option's on or off flag.
/// </summary>
public enum GitSwitch
{
    Default,
    Enable,
    Disable,
    Inherit = Default,
}
