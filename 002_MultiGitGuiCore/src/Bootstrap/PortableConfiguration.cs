namespace MultiGitGui.Core.Bootstrap;

/// <summary>
/// portable.json next to the executable: its presence turns on portable mode, and DataRoot, when
/// set, names the data folder (relative paths resolve against the executable's folder).
/// </summary>
public sealed class PortableConfiguration
{
    public string? DataRoot { get; set; }
}
