/*
 * Maps stored backdrop options, plus OS capability flags, onto one NativeBackdropSpec for a window
 * or popup. Resolve first picks the effect kind through ResolveKind's ordered gates. It then
 * derives the tint color and alpha, the corner preference, the Mac material and a clamped blur
 * radius from that kind and the options. AvailableWindowsMaterials and ToOfferedMaterial narrow a
 * stored Windows material to the ones this OS can host.
 */
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Ui.Platform.NativeBackdrop;

/// <summary>
/// Pure, priority-ordered resolution of the effect model: capability gates +
/// OS material selection + the tint/alpha compositor. No Avalonia/AppKit/DWM here —
/// it is fully unit-testable on Linux (the resolver must not depend on the live
/// OS session in tests).
/// </summary>
public static class NativeBackdropSpecResolver
{
    /// <summary>
    /// Lowest tint alpha for translucent kinds on windows; popups use the higher floor below.
    /// </summary>
    public const double MinWindowAlpha = 0.12;
    public const double MinPopupAlpha = 0.35;
    /// <summary>
    /// Tint bases used when the tint mode is neither system accent nor a parsable custom color,
    /// picked by isDark.
    /// </summary>
    private static readonly (byte R, byte G, byte B) LightBase = (243, 243, 243);
    private static readonly (byte R, byte G, byte B) DarkBase = (32, 32, 32);

    public static NativeBackdropSpec Resolve(NativeBackdropOptions options, NativeBackdropCapabilities capabilities,
        bool isDark, bool isPopup, (byte R, byte G, byte B) systemAccent)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(capabilities);
        var kind = ResolveKind(options, capabilities, isPopup);

        // A Custom mode whose hex string fails to parse falls through to the theme base color.
        var baseColor = options.TintMode switch
        {
            NativeTintMode.SystemAccent => systemAccent,
            NativeTintMode.Custom when NativeBackdropNormalizer.TryParseHex(options.TintColor, out var c) => c,
            _ => isDark ? DarkBase : LightBase
        };

        // TintOpacity is a percentage clamped to 0–1. Examples: Acrylic window at 50 → 0.5 × 0.8 =
        // 0.4; Mica window at 10 → 0.045, raised to the 0.12 floor; Acrylic popup at 20 → 0.16,
        // raised to 0.35.
        var opacity = Math.Clamp(options.TintOpacity / 100d, 0d, 1d);
        double alpha = kind switch
        {
            NativeBackdropKind.Opaque => 1d,
            NativeBackdropKind.TintedAcrylic => 0d, // owns its own fill
            _ => Math.Clamp(Math.Max(opacity * AlphaFactor(kind), isPopup ? MinPopupAlpha : MinWindowAlpha), 0d, 1d)
        };

        // Only Windows 11 gets rounded corners, with the smaller radius for popups; every other
        // platform gets DontRound.
        var corner = capabilities.IsWindows11
            ? (isPopup ? NativeCornerPreference.RoundSmall : NativeCornerPreference.Round)
            : NativeCornerPreference.DontRound;

        // OsTintAlpha is non-zero only for TintedAcrylic and never drops below 0.2. Blur radius is
        // clamped to 0–64.
        return new NativeBackdropSpec
        {
            Kind = kind,
            IsDark = isDark,
            IsPopup = isPopup,
            Tint = baseColor,
            TintAlpha = alpha,
            OsTintAlpha = kind == NativeBackdropKind.TintedAcrylic ? Math.Max(opacity, 0.2) : 0d,
            Corner = corner,
            MacMaterial = ResolveMacMaterial(options, isPopup),
            BlurRadius = Math.Clamp(options.BlurRadius, 0, 64),
            KeepActive = options.KeepActiveWhenInactive
        };
    }

    /// <summary>Windows materials offered for this OS, in priority order.</summary>
    public static IReadOnlyList<WindowsBackdropMaterial> AvailableWindowsMaterials(NativeBackdropCapabilities capabilities)
    {
        // Non-Windows platforms get an empty list.
        var list = new List<WindowsBackdropMaterial>();
        if (!capabilities.IsWindows)
        {
            return list;
        }

        if (capabilities.IsWindows11)
        {
            list.Add(WindowsBackdropMaterial.Mica);
        }

        list.Add(WindowsBackdropMaterial.Acrylic);
        // TintedAcrylic is offered only when both the accent policy and private APIs are
        // available.
        if (capabilities.HasAccentPolicy && capabilities.PrivateApisAllowed)
        {
            list.Add(WindowsBackdropMaterial.TintedAcrylic);
        }

        return list;
    }

    /// <summary>Migrates a stored (possibly richer-than-offered) material to one this OS can host.</summary>
    public static WindowsBackdropMaterial ToOfferedMaterial(WindowsBackdropMaterial stored,
        NativeBackdropCapabilities capabilities)
    {
        var offered = AvailableWindowsMaterials(capabilities);
        // Auto and MicaAlt collapse to Mica on Windows 11, otherwise to Acrylic; legacy Blur
        // becomes Acrylic.
        var mapped = stored switch
        {
            WindowsBackdropMaterial.Auto or WindowsBackdropMaterial.MicaAlt => capabilities.IsWindows11
                ? WindowsBackdropMaterial.Mica
                : WindowsBackdropMaterial.Acrylic,
            WindowsBackdropMaterial.Blur => WindowsBackdropMaterial.Acrylic,
            _ => stored
        };

        // Anything not offered falls back to Acrylic, except that with nothing offered
        // (non-Windows) the mapped value is kept. Example: stored TintedAcrylic without private
        // APIs maps to itself, is not offered, and becomes Acrylic.
        return offered.Contains(mapped) || offered.Count == 0 ? mapped : WindowsBackdropMaterial.Acrylic;
    }

    public static bool UsesPrivateApi(WindowsBackdropMaterial material) =>
        material is WindowsBackdropMaterial.TintedAcrylic;

    public static bool UsesPrivateApi(MacBackdropMaterial material) =>
        material is MacBackdropMaterial.CustomRadius;

    private static NativeBackdropKind ResolveKind(NativeBackdropOptions options,
        NativeBackdropCapabilities capabilities, bool isPopup)
    {
        // Unsupported platforms and a disabled OS transparency setting override any preference on
        // every OS.
        if (!capabilities.IsSupported || !capabilities.TransparencyEnabled)
        {
            return NativeBackdropKind.Opaque;
        }

        if (capabilities.IsMac)
        {
            // Popups never get the custom-radius material, even when it is chosen and private APIs
            // are allowed.
            var wantsCustomRadius = options.MacMaterial is MacBackdropMaterial.CustomRadius &&
                                    capabilities.PrivateApisAllowed && !isPopup;
            return wantsCustomRadius ? NativeBackdropKind.MacCustomRadius : NativeBackdropKind.MacVisualEffect;
        }

        // Windows: no native glass while the OS is in high contrast or a remote session,
        // regardless of the preference.
        if (capabilities.HighContrast || capabilities.RemoteSession || !capabilities.HasAccentPolicy)
        {
            return NativeBackdropKind.Opaque;
        }

        var wanted = options.WindowsMaterial;

        // Popups/flyouts: tinted material only when the private APIs are
        // allowed; blur stays blur, everything else becomes acrylic.
        if (isPopup)
        {
            // Mica and MicaAlt are not honored for popups and become Acrylic.
            return wanted is WindowsBackdropMaterial.TintedAcrylic && capabilities.PrivateApisAllowed
                ? NativeBackdropKind.TintedAcrylic
                : wanted is WindowsBackdropMaterial.Blur ? NativeBackdropKind.Blur : NativeBackdropKind.Acrylic;
        }

        // Mica falls back to Acrylic before Windows 11. MicaAlt needs the system backdrop type,
        // then falls back the same way as Mica. Unknown values, including Auto, act like Mica.
        return wanted switch
        {
            WindowsBackdropMaterial.Mica => capabilities.IsWindows11 ? NativeBackdropKind.Mica : NativeBackdropKind.Acrylic,
            // MicaAlt: DwmSetWindowAttribute(DWMWA_SYSTEMBACKDROP_TYPE) when
            // available — never the unverifiable SetWindowCompositionAttribute mode 1.
            WindowsBackdropMaterial.MicaAlt => capabilities.HasSystemBackdropType
                ? NativeBackdropKind.MicaAlt
                : (capabilities.IsWindows11 ? NativeBackdropKind.Mica : NativeBackdropKind.Acrylic),
            WindowsBackdropMaterial.Acrylic => NativeBackdropKind.Acrylic,
            WindowsBackdropMaterial.TintedAcrylic => capabilities.PrivateApisAllowed
                ? NativeBackdropKind.TintedAcrylic
                : NativeBackdropKind.Acrylic,
            WindowsBackdropMaterial.Blur => NativeBackdropKind.Blur,
            _ => capabilities.IsWindows11 ? NativeBackdropKind.Mica : NativeBackdropKind.Acrylic
        };
    }

    private static MacMaterialValue ResolveMacMaterial(NativeBackdropOptions options, bool isPopup)
    {
        // Popups always use the menu material, whatever the stored Mac choice.
        if (isPopup)
        {
            return MacMaterialValue.Menu;
        }

        // Stored values not listed here, including CustomRadius, map to UnderWindowBackground.
        return options.MacMaterial switch
        {
            MacBackdropMaterial.WindowBackground => MacMaterialValue.WindowBackground,
            MacBackdropMaterial.Sidebar => MacMaterialValue.Sidebar,
            MacBackdropMaterial.Hud => MacMaterialValue.HudWindow,
            MacBackdropMaterial.FullScreenUi => MacMaterialValue.FullScreenUI,
            MacBackdropMaterial.Titlebar => MacMaterialValue.Titlebar,
            MacBackdropMaterial.ContentBackground => MacMaterialValue.ContentBackground,
            _ => MacMaterialValue.UnderWindowBackground
        };
    }

    // Mica/MicaAlt are near-opaque by design → compress; Acrylic gets extra headroom.
    private static double AlphaFactor(NativeBackdropKind kind) => kind switch
    {
        NativeBackdropKind.Mica or NativeBackdropKind.MicaAlt => 0.45,
        NativeBackdropKind.Acrylic => 0.8,
        NativeBackdropKind.MacVisualEffect => 0.55,
        _ => 1d
    };
}
