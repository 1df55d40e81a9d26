namespace MultiGitGui.Ui.Platform.NativeBackdrop;

/// <summary>
/// The resolved native backdrop of one window or popup, as <see cref="NativeBackdropSpecResolver"/>
/// computes it and the platform appliers consume it.
/// </summary>
public sealed record NativeBackdropSpec
{
    public NativeBackdropKind Kind { get; init; }

    /// <summary>Tint base colour of the in-app layer drawn over the material.</summary>
    public (byte R, byte G, byte B) Tint { get; init; }

    /// <summary>Alpha of the in-app tint layer, 0–1.</summary>
    public double TintAlpha { get; init; }

    /// <summary>Alpha of the tint the OS itself mixes in (TintedAcrylic only), 0–1.</summary>
    public double OsTintAlpha { get; init; }

    public int BlurRadius { get; init; }

    public NativeCornerPreference Corner { get; init; }

    public bool IsDark { get; init; }

    public bool IsPopup { get; init; }

    /// <summary>Keeps the material drawn while the window is inactive.</summary>
    public bool KeepActive { get; init; }

    public MacMaterialValue MacMaterial { get; init; }
}

/// <summary>The material a window gets; Opaque is the fallback wherever the platform offers none.</summary>
public enum NativeBackdropKind
{
    Opaque,
    Blur,
    Acrylic,
    TintedAcrylic,
    Mica,
    MicaAlt,
    MacVisualEffect,
    MacCustomRadius,
}

/// <summary>Windows 11 corner rounding of a native window.</summary>
public enum NativeCornerPreference
{
    DontRound,
    Round,
    RoundSmall,
}

/// <summary>NSVisualEffectMaterial values, passed to <c>setMaterial:</c> as they are.</summary>
public enum MacMaterialValue : long
{
    Titlebar = 3,
    Menu = 5,
    Sidebar = 7,
    WindowBackground = 12,
    HudWindow = 13,
    FullScreenUI = 15,
    ContentBackground = 18,
    UnderWindowBackground = 21,
}
