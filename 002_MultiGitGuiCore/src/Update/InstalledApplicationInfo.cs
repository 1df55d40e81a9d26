using System.Text.Json.Serialization;

namespace MultiGitGui.Core.Update;

/// <summary>
/// `install.json` failo modelis — esamos instaliacijos parametrai.
/// </summary>
public sealed class InstalledApplicationInfo
{
    /// <summary>
    /// Each property is pinned to its install.json key, so renaming a C# property does not change
    /// the file format.
    /// </summary>
    [JsonPropertyName("Version")]
    public string Version { get; set; }

    [JsonPropertyName("InstallDir")]
    public string InstallDir { get; set; }

    /// <summary><c>true</c>, jei įdiegta visiems vartotojams (HKLM/Program Files); kitaip — tik esamam.</summary>
    [JsonPropertyName("AllUsers")]
    public bool AllUsers { get; set; }

    /// <summary>
    /// The registry fallback cannot recover the three shortcut and PATH flags and fills in fixed
    /// values instead.
    /// </summary>
    [JsonPropertyName("DesktopShortcut")]
    public bool DesktopShortcut { get; set; }

    [JsonPropertyName("StartMenuShortcut")]
    public bool StartMenuShortcut { get; set; }

    [JsonPropertyName("AddToPath")]
    public bool AddToPath { get; set; }

    /// <summary>Instalacijos laikas — informacinis.</summary>
    [JsonPropertyName("InstalledUtc")]
    public DateTime InstalledUtc { get; set; }
}
