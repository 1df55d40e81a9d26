using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MultiGitGui.Ui.Platform.NativeBackdrop;

/// <summary>
/// The Windows settings that gate native materials. Every query answers the permissive value when
/// it cannot be read.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsNative
{
    private const int SpiGetHighContrast = 0x0042;
    private const int HcfHighContrastOn = 0x0001;
    private const int SmRemoteSession = 0x1000;

    /// <summary>The "Transparency effects" switch of the personalization settings.</summary>
    internal static bool IsTransparencyEnabled()
    {
        try
        {
            var value = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "EnableTransparency",
                1);
            return value is not int flag || flag != 0;
        }
        catch
        {
            return true;
        }
    }

    internal static bool IsHighContrast()
    {
        try
        {
            var info = new HighContrast { Size = Marshal.SizeOf<HighContrast>() };
            return SystemParametersInfo(SpiGetHighContrast, info.Size, ref info, 0)
                && (info.Flags & HcfHighContrastOn) != 0;
        }
        catch
        {
            return false;
        }
    }

    internal static bool IsRemoteSession()
    {
        try
        {
            return GetSystemMetrics(SmRemoteSession) != 0;
        }
        catch
        {
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HighContrast
    {
        public int Size;
        public int Flags;
        public nint DefaultScheme;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(int action, int param, ref HighContrast info, int winIni);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
