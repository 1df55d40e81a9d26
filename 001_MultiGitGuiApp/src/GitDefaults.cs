namespace MultiGitGui.App;

/// <summary>Defaults the dialogs start from when a repository gives nothing better.</summary>
public static class GitDefaults
{
    /// <summary>Branch names tried as the push target before the remote's branches are known; the first is the default.</summary>
    public static IReadOnlyList<string> DefaultRemoteBranches { get; } = ["main", "master"];

    /// <summary>The .gitignore a new repository gets when the init dialog asks for one: OS and editor clutter.</summary>
    public static IReadOnlyList<string> GitIgnoreLines { get; } =
    [
        ".DS_Store",
        "Thumbs.db",
        "desktop.ini",
        "*.swp",
        "*~",
        ".idea/",
        ".vscode/",
        "",
    ];
}
