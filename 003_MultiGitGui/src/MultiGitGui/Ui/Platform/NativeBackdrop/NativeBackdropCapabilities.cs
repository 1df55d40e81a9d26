using System;
using System.Runtime;

namespace MultiGitGui.Ui.Platform.NativeBackdrop;

/// <summary>
/// Point d'entrée des matériaux natifs. L'Application Frame reste opaque; ce contrat ne
/// s'applique qu'aux choix visuels qui demandent au composite OS de flouter ce qui est
/// derrière la fenêtre.
/// </summary>
public sealed record NativeBackdropCapabilities
{
    public const string PrivateApiEnvironmentVariable = "MULTIGITGUI_NATIVE_BACKDROP_PRIVATE";

    public bool IsWindows { get; init; }
    public int WindowsBuild { get; init; }
    public bool IsMac { get; init; }

    /// <summary>Windows/macOS Transparency Effects. When false, callers must use their opaque fallback.</summary>
    public bool TransparencyEnabled { get; init; } = true;

    /// <summary>Windows High Contrast. Callers should use an authored opaque fallback.</summary>
    public bool HighContrast { get; init; }

    /// <summary>Remote sessions are frequently composited by a client; keep native effects predictable.</summary>
    public bool RemoteSession { get; init; }

    /// <summary>
    /// L'environnement permet de désactiver explicitement les private APIs macOS.
    /// </summary>
    public bool PrivateApisAllowed { get; init; } = true;

    /// <summary>
    /// Build 22000 is the first Windows 11 build; earlier Windows 10 builds get the app-drawn
    /// frame.
    /// </summary>
    public bool IsWindows11 => IsWindows && WindowsBuild >= 22000;

    public bool HasSystemBackdropType => IsWindows && WindowsBuild >= 22621;

    public bool HasAccentPolicy => IsWindows && WindowsBuild >= 17134;

    public bool HasLiquidGlass => false;

    /// <summary>
    /// Only Windows and macOS can host native materials; any other OS detects as unsupported with
    /// every platform flag false.
    /// </summary>
    public bool IsSupported => IsWindows || IsMac;

    public static NativeBackdropCapabilities Detect()
    {
        // Only the exact value "0", after trimming, disables private APIs; unset, empty or any
        // other value leaves them allowed.
        var privateDisabled = string.Equals(Environment.GetEnvironmentVariable(PrivateApiEnvironmentVariable)?.Trim(), "0", StringComparison.Ordinal);
        var privateAllowed = !privateDisabled;
        if (OperatingSystem.IsWindows())
        {
            // The build number comes from the runtime OS version, which the record compares
            // against fixed build thresholds.
            return new NativeBackdropCapabilities
            {
                IsWindows = true,
                WindowsBuild = Environment.OSVersion.Version.Build,
                TransparencyEnabled = WindowsNative.IsTransparencyEnabled(),
                HighContrast = WindowsNative.IsHighContrast(),
                RemoteSession = WindowsNative.IsRemoteSession(),
                PrivateApisAllowed = privateAllowed,
            };
        }

        if (OperatingSystem.IsMacOS())
        {
            // macOS does not report high contrast or remote sessions here, so both stay false.
            return new NativeBackdropCapabilities
            {
                IsMac = true,
                TransparencyEnabled = MacNative.IsTransparencyEnabled(),
                PrivateApisAllowed = privateAllowed,
            };
        }

        return new NativeBackdropCapabilities { PrivateApisAllowed = privateAllowed };
    }
}
