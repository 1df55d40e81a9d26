using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;

namespace MultiGitGui.Ui.Platform.NativeBackdrop;

/// <summary>
/// Supported Windows path: DwmSetWindowAttribute for dark mode, corners, native border
/// suppression and DWMWA_SYSTEMBACKDROP_TYPE. The undocumented user32!SetWindowCompositionAttribute
/// accent policy is kept ONLY for the TintedAcrylic material, whose tint strength
/// DWM_SYSTEMBACKDROP_TYPE cannot express.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsNativeBackdrop
{
    private const int DwmaUseImmersiveDarkMode = 20;
    private const int DwmaWindowCornerPreference = 33;
    private const int DwmaBorderColor = 34;
    private const int DwmaSystemBackdropType = 38;
    private const uint ColorNone = 0xFFFFFFFE; // DWMWA_COLOR_NONE

    private const int AccentDisabled = 0;
    private const int AccentEnableBlurBehind = 3;
    private const int AccentEnableAcrylicBlurBehind = 4;
    private const int WcaAccentPolicy = 19;

    /// <summary>
    /// Sticky: once set it is never cleared, so a rejected private call is not retried for the rest
    /// of the process.
    /// </summary>
    private static int _privateFailed; // 0/1, set once from any UI call

    public static bool PrivateApisFailed => Volatile.Read(ref _privateFailed) != 0;

    public static void Apply(TopLevel topLevel, NativeBackdropSpec spec, NativeBackdropCapabilities capabilities)
    {
        // A missing platform handle is treated as zero so both cases share the early return.
        var handle = topLevel.TryGetPlatformHandle()?.Handle ?? nint.Zero;
        if (handle == nint.Zero)
        {
            return; // headless / no HWND yet: the in-app layer still renders
        }

        try
        {
            // Dark mode is set on every Windows version; corners and border only on Windows 11.
            SetInt(handle, DwmaUseImmersiveDarkMode, spec.IsDark ? 1 : 0);
            if (capabilities.IsWindows11)
            {
                // Only popups get an explicit corner preference; windows keep the DWM default.
                if (spec.IsPopup)
                {
                    SetInt(handle, DwmaWindowCornerPreference, spec.Corner switch
                    {
                        NativeCornerPreference.Round => 2, // DWMWCP_ROUND
                        NativeCornerPreference.RoundSmall => 3, // DWMWCP_ROUNDSMALL (popups/flyouts)
                        _ => 0 // DWMWCP_DEFAULT
                    });
                }

                // Suppress the native 1px frame so the in-app layer owns the chrome seam.
                SetUInt(handle, DwmaBorderColor, ColorNone);
            }

            // MicaAlt is the only kind applied through DWMWA_SYSTEMBACKDROP_TYPE here.
            if (spec.Kind == NativeBackdropKind.MicaAlt && capabilities.HasSystemBackdropType)
            {
                SetInt(handle, DwmaSystemBackdropType, 4); // DWMSBT_TABBEDWINDOW = Mica Alt
            }
        }
        catch
        {
            // A rejected DWM call must not prevent the accent policy below.
        }

        // Translucency is a capability, not a debug flag.
        ApplyAccentPolicy(handle, spec, capabilities);
    }

    /// <summary>GDI-order 0xAABBGGRR, the accent policy's byte order.</summary>
    internal static int PackAccentColor((byte R, byte G, byte B) color, double alpha)
    {
        // Example: alpha 0.2 gives round(51) = 51, placed in the top byte.
        var a = Math.Clamp((int)Math.Round(alpha * 255d), 0, 255);
        // Red in the low byte: (R=255, G=0, B=0, a=51) packs to 0x330000FF.
        return (a << 24) | (color.B << 16) | (color.G << 8) | color.R;
    }

    private static void ApplyAccentPolicy(nint hwnd, NativeBackdropSpec spec, NativeBackdropCapabilities capabilities)
    {
        // Only the tinted material owns user32 accent policy; every other kind is fully
        // expressed by DWM above and must never touch the unverified user32 path.
        if (spec.Kind != NativeBackdropKind.TintedAcrylic ||
            !capabilities.PrivateApisAllowed || PrivateApisFailed)
        {
            return;
        }

        var accent = nint.Zero;
        try
        {
            var policy = new AccentPolicy
            {
                AccentState = AccentEnableAcrylicBlurBehind,
                AccentFlags = AccentDisabled,
                GradientColor = PackAccentColor(spec.Tint, spec.OsTintAlpha),
                AnimationId = 0
            };
            // Unmanaged buffer so the pointer in the data struct stays valid for the call; freed
            // in finally on every path.
            accent = Marshal.AllocHGlobal(Marshal.SizeOf<AccentPolicy>());
            Marshal.StructureToPtr(policy, accent, false);

            var data = new WindowCompositionAttributeData
            {
                Attribute = WcaAccentPolicy,
                Data = accent,
                SizeOfData = Marshal.SizeOf<AccentPolicy>()
            };

            // Zero here means "rejected at runtime": never poll this per frame, never let
            // a rejected attribute abort DWM calls already applied above.
            if (SetWindowCompositionAttribute(hwnd, ref data) == 0)
            {
                Volatile.Write(ref _privateFailed, 1);
            }
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException or MarshalDirectiveException)
        {
            Volatile.Write(ref _privateFailed, 1);
        }
        catch
        {
            Volatile.Write(ref _privateFailed, 1); // a rejected call never aborts the rest
        }
        finally
        {
            if (accent != nint.Zero)
            {
                Marshal.FreeHGlobal(accent);
            }
        }
    }

    /// <summary>
    /// Field order and int sizes must match the native layout the accent call reads.
    /// </summary>
    private struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }

    private struct WindowCompositionAttributeData
    {
        public int Attribute;
        public nint Data;
        public int SizeOfData;
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref uint value, int size);

    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(nint hwnd, ref WindowCompositionAttributeData data);

    /// <summary>
    /// The HRESULT is ignored; the caller's catch only covers marshalling exceptions.
    /// </summary>
    private static void SetInt(nint hwnd, int attribute, int value) =>
        DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int));

    private static void SetUInt(nint hwnd, int attribute, uint value) =>
        DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(uint));
}
