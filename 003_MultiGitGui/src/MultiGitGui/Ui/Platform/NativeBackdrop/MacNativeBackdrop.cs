/*
 * Applies a backdrop choice to an Avalonia top-level on macOS by resolving its NSWindow and then
 * either tuning an existing NSVisualEffectView or setting a window background blur radius. The
 * radius path binds two private window-server functions by name on first use and keeps them in
 * static delegates. Any failure there sets a shared flag that disables the radius path for the
 * rest of the process, while the visual-effect path keeps working. Apply swallows every exception,
 * so a failed attach leaves the window as it was.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Avalonia.Controls;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Ui.Platform.NativeBackdrop;

[SupportedOSPlatform("macos")]
internal static class MacNativeBackdrop
{
    /// <summary>
    /// Raw AppKit enum values: follows-window-active-state is 0, always-active is 1, and
    /// behind-window blending is 0.
    /// </summary>
    private const long StateFollowsWindow = 0;
    private const long StateActive = 1;
    private const long BlendingBehindWindow = 0;

    /// <summary>
    /// Int flag rather than bool so Volatile and Interlocked can update it; it only ever goes from
    /// 0 to 1.
    /// </summary>
    private static int _privateFailed;
    private static CgsMainConnection? _mainConnection;
    private static CgsSetBlurRadius? _setBlurRadius;
    public static bool PrivateApisFailed => Volatile.Read(ref _privateFailed) != 0;

    public static void Apply(TopLevel topLevel, NativeBackdropSpec spec, NativeBackdropCapabilities capabilities)
    {
        try
        {
            var handle = topLevel.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // Selectors must be registered before ResolveNsWindow, otherwise its window check sees
            // a zero selector and returns the handle unchanged.
            MacNative.EnsureInitialized();
            var nsWindow = MacNative.ResolveNsWindow(handle);
            if (nsWindow == IntPtr.Zero)
            {
                return;
            }

            switch (spec.Kind)
            {
                case NativeBackdropKind.MacVisualEffect:
                    ConfigureVisualEffect(nsWindow, spec);
                    break;
                case NativeBackdropKind.MacCustomRadius:
                    SetBlurRadius(nsWindow, spec.BlurRadius, capabilities);
                    break;
                // Opaque sets radius 0 to clear a blur left by an earlier MacCustomRadius apply;
                // it is skipped like any radius when private APIs are off or failed.
                case NativeBackdropKind.Opaque:
                    SetBlurRadius(nsWindow, 0, capabilities);
                    break;
            }
        }
        catch
        {
            // A native material that cannot attach is not allowed to break app startup.
        }
    }

    /// <summary>
    /// Only reconfigures an effect view already present under the content view; when none exists
    /// the window is left unchanged.
    /// </summary>
    private static void ConfigureVisualEffect(IntPtr nsWindow, NativeBackdropSpec spec)
    {
        var contentView = MacNative.Send(nsWindow, MacNative.ContentView);
        var effectView = contentView == IntPtr.Zero
            ? IntPtr.Zero
            : MacNative.FindVisualEffectView(contentView);

        if (effectView == IntPtr.Zero)
        {
            return;
        }

        MacNative.SendLong(effectView, MacNative.SetMaterial, (long)spec.MacMaterial);
        // Always-active keeps the material vibrant while the window is inactive; otherwise it dims
        // with the window's active state.
        MacNative.SendLong(effectView, MacNative.SetState, spec.KeepActive ? StateActive : StateFollowsWindow);
        MacNative.SendLong(effectView, MacNative.SetBlendingMode, BlendingBehindWindow);

        var appearance = MacNative.CreateAppearance(spec.IsDark);
        if (appearance != IntPtr.Zero)
        {
            MacNative.SendPtr(effectView, MacNative.SetAppearance, appearance);
        }
    }

    private static void SetBlurRadius(IntPtr nsWindow, int radius, NativeBackdropCapabilities capabilities)
    {
        if (!capabilities.PrivateApisAllowed || PrivateApisFailed)
        {
            return;
        }

        try
        {
            // Loading is attempted only while a delegate is missing; a failed load sets the flag
            // below, so it is not retried.
            if (_mainConnection is null || _setBlurRadius is null)
            {
                _mainConnection = LoadExport<CgsMainConnection>("CGSMainConnectionID");
                _setBlurRadius = LoadExport<CgsSetBlurRadius>("CGSSetWindowBackgroundBlurRadius");
            }

            if (_mainConnection is null || _setBlurRadius is null)
            {
                // Older function names fail by disabling only this feature. The
                // vibrancy material remains the public fallback.
                Interlocked.Exchange(ref _privateFailed, 1);
                return;
            }

            // A window number of 0 comes back when the window does not answer, and the positive
            // check then skips the call.
            var windowNumber = (int)MacNative.SendLongResult(nsWindow, MacNative.WindowNumber);
            if (windowNumber > 0)
            {
                // The connection id is fetched on every call rather than cached.
                _setBlurRadius(_mainConnection(), windowNumber, radius);
            }
        }
        catch
        {
            Interlocked.Exchange(ref _privateFailed, 1);
        }
    }

    /// <summary>
    /// Tries each library path in order and returns the first export found under the name, or null
    /// when none has it; the two delegates may come from different libraries.
    /// </summary>
    private static T? LoadExport<T>(string name) where T : Delegate
    {
        foreach (var library in new[]
        {
            "/System/Library/PrivateFrameworks/SkyLight.framework/SkyLight",
            "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics",
        })
        {
            if (NativeLibrary.TryLoad(library, out var handle)
                && NativeLibrary.TryGetExport(handle, name, out var export))
            {
                return Marshal.GetDelegateForFunctionPointer<T>(export);
            }
        }

        return null;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CgsMainConnection();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CgsSetBlurRadius(int connection, int windowNumber, int radius);
}
