/*
 * Finds out whether a folder, by default the running application's own, is an installed Windows
 * copy and returns its install settings. `TryReadCurrentInstallation` first reads `install.json`
 * from that folder, accepting it only when its `InstallDir` resolves to the same folder and holds
 * `MultiGitGui.exe`. Only when no folder was passed does it fall back to the Uninstall registry
 * entries. Both paths use `IsSameDirectory` for matching, and the listed IO, access, JSON and path
 * errors become a null result.
 */
using System.Runtime.Versioning;
using MultiGitGui.Core.Storage;
using Microsoft.Win32;

namespace MultiGitGui.Core.Update;

/// <summary>
/// Esamos Windows instaliacijos aptikimas. Įrašas atpažįstamas *pagal tikslų aplanką*,
/// tikrinant `install.json` ir HKCU bei HKLM Uninstall registro raktus.
/// </summary>
public static class WindowsUpdateLauncher
{
    /// <summary>Uninstall registro raktas (HKCU arba HKLM).</summary>
    private const string UninstallKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MultiGitGui";

    /// <summary>
    /// Grąžina <see cref="InstalledApplicationInfo"/> pagal dabartinę programos vietą.
    /// Priima aplanką atskirai, kad būtų galima tikrinti kitą aplanką nei
    /// <see cref="AppContext.BaseDirectory"/>; tuomet registras netikrinamas.
    /// </summary>
    public static InstalledApplicationInfo TryReadCurrentInstallation(string applicationDirectory = null)
    {
        // Any other OS returns null before touching files or the Windows-only registry API.
        if (!OperatingSystem.IsWindows()) return null;

        string directory = applicationDirectory ?? AppContext.BaseDirectory;
        try
        {
            var fromJson = TryReadInstallJson(directory);
            if (fromJson != null) return fromJson;

            // An explicit folder is judged by `install.json` alone; the registry describes only
            // the running copy's location.
            return applicationDirectory == null ? TryReadRegistryInstallation(directory) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or ArgumentException or NotSupportedException)
        {
            // Only the listed exception types are swallowed; anything else still propagates to the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// Skaito `install.json`, esantį šiame aplanke, jei faile nurodytas aplankas sutampa su
    /// dabartiniu.
    /// </summary>
    private static InstalledApplicationInfo TryReadInstallJson(string directory)
    {
        string jsonPath = Path.Combine(directory, "install.json");
        if (!File.Exists(jsonPath)) return null;
        // A file whose JSON is the literal `null` yields a null object, which
        // `IsCurrentInstallation` then rejects.
        var info = System.Text.Json.JsonSerializer.Deserialize<InstalledApplicationInfo>(
            File.ReadAllText(jsonPath), AppJsonContext.Default.InstalledApplicationInfo);
        return IsCurrentInstallation(directory, info) ? info : null;
    }

    /// <summary>
    /// Atkuria info iš Uninstall registro reikšmių, kai `install.json` nėra.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static InstalledApplicationInfo TryReadRegistryInstallation(string directory)
    {
        // HKCU is tried before HKLM, so a per-user entry wins over a machine-wide one; the paired
        // flag becomes `AllUsers`.
        foreach ((RegistryHive hive, bool defaultAllUsers) in new[]
        {
            (RegistryHive.CurrentUser, false),
            (RegistryHive.LocalMachine, true),
        })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using var key = baseKey.OpenSubKey(UninstallKeyPath, false);
            var installLocation = key?.GetValue("InstallLocation") as string;
            // A missing key or value gives a null location and moves on to the next hive.
            if (installLocation is null || !IsSameDirectory(directory, installLocation)) continue;
            // A registry entry pointing at a folder without the executable counts as stale and is
            // skipped.
            if (!File.Exists(Path.Combine(installLocation, "MultiGitGui.exe"))) continue;

            // AddToPath/DesktopShortcut/StartMenuShortcut čia nežinome — registras to nesaugo.
            return new InstalledApplicationInfo
            {
                Version = key.GetValue("DisplayVersion") as string,
                InstallDir = Path.GetFullPath(installLocation),
                AllUsers = defaultAllUsers,
                DesktopShortcut = true,
                StartMenuShortcut = true,
                AddToPath = false,
                InstalledUtc = ParseInstallDate(key.GetValue("InstallDate") as string),
            };
        }

        return null;
    }

    private static bool IsCurrentInstallation(string directory, InstalledApplicationInfo info) =>
        info is not null
        && !string.IsNullOrWhiteSpace(info.InstallDir)
        && IsSameDirectory(directory, info.InstallDir)
        && File.Exists(Path.Combine(info.InstallDir, "MultiGitGui.exe"));

    private static bool IsSameDirectory(string left, string right)
    {
        // Full paths with trailing separators trimmed make `C:\App\` and `c:\app` compare equal
        // under the case-insensitive comparison.
        string leftFull = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string rightFull = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(leftFull, rightFull, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expects an eight-digit year-month-day string read as local time; a missing or malformed
    /// value gives `default(DateTime)`.
    /// </summary>
    private static DateTime ParseInstallDate(string value) =>
        DateTime.TryParseExact(
            value,
            "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal,
            out DateTime date)
            ? date
            : default;
}
