/*
 * Configures the native Cocoa window behind an Avalonia window on macOS by sending Objective-C
 * messages through typed objc_msgSend bindings. TryApply resolves the NSWindow from the Avalonia
 * platform handle. When the window is full screen or maximized it makes the window opaque with the
 * system window background; otherwise it makes it non-opaque with a clear background. It then
 * walks the content view tree for the first NSVisualEffectView and sets its material, state,
 * blending mode and a theme-matching appearance. Every send is guarded by respondsToSelector:,
 * using selectors cached once in ObjcSelectors, and the vibrancy outcome is reported at most once
 * through DiagnosticLogger.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Styling;

namespace MultiGitGui.App;

/// <summary>
/// Applies native macOS window configuration (opacity, background color and vibrancy)
/// to an Avalonia window through direct P/Invoke calls into the Objective-C runtime.
/// </summary>
internal static class MacWindowChrome
{
    /// <summary>
    /// Passed unchanged as the long argument of setMaterial:, setState: and setBlendingMode: in
    /// ApplyVisualEffectViewProperties.
    /// </summary>
    internal const long VisualEffectMaterialUnderWindowBackground = 21;
    internal const long VisualEffectStateActive = 1;
    internal const long VisualEffectBlendingModeBehindWindow = 0;

    /// <summary>
    /// Holds 0 or 1 and is only changed through Interlocked.Exchange, so the vibrancy message is
    /// emitted once per process, or once more after ResetVibrancyDiagnosticForTests.
    /// </summary>
    private static int _vibrancyDiagnosticLogged;

    /// <summary>
    /// Optional sink for the vibrancy message; when it is null the message is dropped but the
    /// once-only flag is still set.
    /// </summary>
    internal static Action<string>? DiagnosticLogger { get; set; }

    /// <summary>
    /// objc_msgSend is bound several times under different managed signatures, because each message
    /// must be called with the argument and return types of the method it reaches.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_ptr(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_ptr(IntPtr receiver, IntPtr selector, IntPtr arg);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_objectAtIndex(IntPtr receiver, IntPtr selector, nuint index);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nuint objc_msgSend_nuint(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// Marshals the one-byte Objective-C BOOL result into a managed bool; shared by
    /// respondsToSelector: and isKindOfClass:.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool(IntPtr receiver, IntPtr selector, IntPtr arg);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_ptr(IntPtr receiver, IntPtr selector, IntPtr arg);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_long(IntPtr receiver, IntPtr selector, long value);

    /// <summary>
    /// The BOOL argument is passed as an int, with 1 meaning opaque and 0 meaning non-opaque.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_setOpaque(IntPtr receiver, IntPtr selector, int opaque);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_setBackgroundColor(IntPtr receiver, IntPtr selector, IntPtr color);

    /// <summary>
    /// The managed string is marshalled as a NUL-terminated UTF-8 buffer for stringWithUTF8String:.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_ptr_utf8(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string utf8);

    /// <summary>
    /// Returns true when not on macOS or when the window settings were sent, and false when no
    /// native window can be found or any exception occurs; a true result does not mean the vibrancy
    /// step succeeded.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public static bool TryApply(Avalonia.Controls.Window window)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return true;
        }

        try
        {
            // Selectors must be registered before RespondsToSelector is used, since every guarded
            // send depends on the cached respondsToSelector: selector.
            ObjcSelectors.EnsureInitialized();

            IPlatformHandle? platformHandle = ((TopLevel)window).TryGetPlatformHandle();
            if (platformHandle == null || platformHandle.Handle == IntPtr.Zero)
            {
                return false;
            }

            // The handle may be a view rather than the window itself, so it is resolved to its
            // owning window when possible.
            IntPtr nsWindow = ResolveNsWindow(platformHandle.Handle);

            if (nsWindow == IntPtr.Zero)
            {
                return false;
            }

            // Maximized is handled like full screen, so both states get an opaque window with the
            // system background instead of a see-through one.
            bool isSystemFullscreen = window.WindowState is WindowState.FullScreen
                or WindowState.Maximized;
            // Any variant other than Light, including an unresolved one, is treated as dark.
            bool isDarkTheme = window.ActualThemeVariant != ThemeVariant.Light;

            IntPtr nsColorClass = objc_getClass("NSColor");

            if (isSystemFullscreen)
            {
                // Each setter is sent only if the receiver responds to it, so a missing method
                // skips that step instead of raising an Objective-C exception.
                if (RespondsToSelector(nsWindow, ObjcSelectors.SetOpaque))
                {
                    objc_msgSend_setOpaque(nsWindow, ObjcSelectors.SetOpaque, 1);
                }

                if (nsColorClass != IntPtr.Zero
                    && RespondsToSelector(nsColorClass, ObjcSelectors.WindowBackgroundColor))
                {
                    IntPtr windowBackgroundColor = objc_msgSend_ptr(nsColorClass, ObjcSelectors.WindowBackgroundColor);
                    if (windowBackgroundColor != IntPtr.Zero
                        && RespondsToSelector(nsWindow, ObjcSelectors.SetBackgroundColor))
                    {
                        objc_msgSend_setBackgroundColor(nsWindow, ObjcSelectors.SetBackgroundColor, windowBackgroundColor);
                    }
                }
            }
            else
            {
                if (RespondsToSelector(nsWindow, ObjcSelectors.SetOpaque))
                {
                    objc_msgSend_setOpaque(nsWindow, ObjcSelectors.SetOpaque, 0);
                }

                if (nsColorClass != IntPtr.Zero
                    && RespondsToSelector(nsColorClass, ObjcSelectors.ClearColor))
                {
                    IntPtr clearColor = objc_msgSend_ptr(nsColorClass, ObjcSelectors.ClearColor);
                    if (clearColor != IntPtr.Zero
                        && RespondsToSelector(nsWindow, ObjcSelectors.SetBackgroundColor))
                    {
                        objc_msgSend_setBackgroundColor(nsWindow, ObjcSelectors.SetBackgroundColor, clearColor);
                    }
                }
            }

            // Runs in both branches, so the vibrancy view is configured whether or not the window
            // is opaque.
            TryFixNativeVibrancy(nsWindow, isDarkTheme);
            return true;
        }
        catch (DllNotFoundException)
        {
            // Reached when libobjc cannot be loaded; the window is left unchanged and the caller
            // sees false.
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps the theme flag to the NSAppearance name passed to appearanceNamed: in CreateAppearance.
    /// </summary>
    internal static string ResolveAppearanceName(bool isDarkTheme)
    {
        return isDarkTheme ? "NSAppearanceNameDarkAqua" : "NSAppearanceNameAqua";
    }

    /// <summary>
    /// Applies the same choice as the private overload, with the respondsToSelector: result and the
    /// window: result passed in: zero handle gives zero, otherwise the window from the view wins
    /// unless it is zero or the selector was not supported.
    /// </summary>
    internal static IntPtr ResolveNsWindow(IntPtr platformHandle, bool respondsToWindowSelector, IntPtr windowFromView)
    {
        if (platformHandle == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        if (!respondsToWindowSelector)
        {
            return platformHandle;
        }

        if (windowFromView == IntPtr.Zero)
        {
            return platformHandle;
        }

        return windowFromView;
    }

    /// <summary>
    /// Each early exit reports "not found", so a missing content view and a missing effect view
    /// produce the same diagnostic.
    /// </summary>
    private static void TryFixNativeVibrancy(IntPtr nsWindow, bool isDarkTheme)
    {
        if (!RespondsToSelector(nsWindow, ObjcSelectors.ContentView))
        {
            ReportVibrancyDiagnostic(found: false, applied: false);
            return;
        }

        IntPtr contentView = objc_msgSend_ptr(nsWindow, ObjcSelectors.ContentView);
        if (contentView == IntPtr.Zero)
        {
            ReportVibrancyDiagnostic(found: false, applied: false);
            return;
        }

        IntPtr visualEffectView = FindVisualEffectView(contentView);
        if (visualEffectView == IntPtr.Zero)
        {
            ReportVibrancyDiagnostic(found: false, applied: false);
            return;
        }

        bool applied = ApplyVisualEffectViewProperties(visualEffectView, isDarkTheme);
        ReportVibrancyDiagnostic(found: true, applied: applied);
    }

    /// <summary>
    /// Performs an iterative depth-first pre-order search from rootView and returns the first view
    /// that is an NSVisualEffectView or a subclass, or zero if none is found.
    /// </summary>
    private static IntPtr FindVisualEffectView(IntPtr rootView)
    {
        IntPtr nsVisualEffectViewClass = objc_getClass("NSVisualEffectView");
        if (nsVisualEffectViewClass == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        // An explicit stack avoids recursion depth limits on deep view hierarchies.
        Stack<IntPtr> pending = new();
        pending.Push(rootView);

        while (pending.Count > 0)
        {
            IntPtr candidate = pending.Pop();

            // rootView itself is tested first, so a content view that is already an effect view is
            // returned directly.
            if (RespondsToSelector(candidate, ObjcSelectors.IsKindOfClass)
                && objc_msgSend_bool(candidate, ObjcSelectors.IsKindOfClass, nsVisualEffectViewClass))
            {
                return candidate;
            }

            if (!RespondsToSelector(candidate, ObjcSelectors.Subviews))
            {
                continue;
            }

            IntPtr subViews = objc_msgSend_ptr(candidate, ObjcSelectors.Subviews);
            if (subViews == IntPtr.Zero || !RespondsToSelector(subViews, ObjcSelectors.Count))
            {
                continue;
            }

            nuint count = objc_msgSend_nuint(subViews, ObjcSelectors.Count);
            if (count == 0 || !RespondsToSelector(subViews, ObjcSelectors.ObjectAtIndex))
            {
                continue;
            }

            // Children are pushed from last to first so index 0 is popped first; for subviews A,
            // B, C, A and its descendants are searched before B.
            for (nuint i = count; i-- > 0;)
            {
                IntPtr child = objc_msgSend_objectAtIndex(subViews, ObjcSelectors.ObjectAtIndex, i);
                if (child != IntPtr.Zero)
                {
                    pending.Push(child);
                }
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Each of the four properties is set independently, so a missing setter leaves the others
    /// applied; true is returned only if all four were applied.
    /// </summary>
    private static bool ApplyVisualEffectViewProperties(IntPtr visualEffectView, bool isDarkTheme)
    {
        bool materialApplied = false;
        bool stateApplied = false;
        bool blendingApplied = false;
        bool appearanceApplied = false;

        if (RespondsToSelector(visualEffectView, ObjcSelectors.SetMaterial))
        {
            objc_msgSend_void_long(visualEffectView, ObjcSelectors.SetMaterial, VisualEffectMaterialUnderWindowBackground);
            materialApplied = true;
        }

        if (RespondsToSelector(visualEffectView, ObjcSelectors.SetState))
        {
            objc_msgSend_void_long(visualEffectView, ObjcSelectors.SetState, VisualEffectStateActive);
            stateApplied = true;
        }

        if (RespondsToSelector(visualEffectView, ObjcSelectors.SetBlendingMode))
        {
            objc_msgSend_void_long(visualEffectView, ObjcSelectors.SetBlendingMode, VisualEffectBlendingModeBehindWindow);
            blendingApplied = true;
        }

        IntPtr appearance = CreateAppearance(isDarkTheme);
        if (appearance != IntPtr.Zero && RespondsToSelector(visualEffectView, ObjcSelectors.SetAppearance))
        {
            objc_msgSend_void_ptr(visualEffectView, ObjcSelectors.SetAppearance, appearance);
            appearanceApplied = true;
        }

        // A false result still leaves any successfully applied properties in place on the view.
        return materialApplied && stateApplied && blendingApplied && appearanceApplied;
    }

    /// <summary>
    /// Returns the named NSAppearance, or zero if the class, the name string or appearanceNamed: is
    /// unavailable, or if the name is not recognised.
    /// </summary>
    private static IntPtr CreateAppearance(bool isDarkTheme)
    {
        IntPtr nsAppearanceClass = objc_getClass("NSAppearance");
        if (nsAppearanceClass == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        // The name is built before the appearanceNamed: check, so a string object may be created
        // even when the check then fails.
        IntPtr appearanceName = CreateNSString(ResolveAppearanceName(isDarkTheme));
        if (appearanceName == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        if (!RespondsToSelector(nsAppearanceClass, ObjcSelectors.AppearanceNamed))
        {
            return IntPtr.Zero;
        }

        return objc_msgSend_ptr(nsAppearanceClass, ObjcSelectors.AppearanceNamed, appearanceName);
    }

    /// <summary>
    /// Returns zero when NSString or stringWithUTF8String: is unavailable instead of sending an
    /// unsupported message.
    /// </summary>
    private static IntPtr CreateNSString(string value)
    {
        IntPtr nsStringClass = objc_getClass("NSString");
        if (nsStringClass == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        if (!RespondsToSelector(nsStringClass, ObjcSelectors.StringWithUtf8String))
        {
            return IntPtr.Zero;
        }

        return objc_msgSend_ptr_utf8(nsStringClass, ObjcSelectors.StringWithUtf8String, value);
    }

    /// <summary>
    /// A handle that answers window: is treated as a view and replaced by its window; if the result
    /// is nil the original handle is assumed to be the window.
    /// </summary>
    private static IntPtr ResolveNsWindow(IntPtr platformHandle)
    {
        if (!RespondsToSelector(platformHandle, ObjcSelectors.Window))
        {
            return platformHandle;
        }

        IntPtr windowFromView = objc_msgSend_ptr(platformHandle, ObjcSelectors.Window);
        return windowFromView == IntPtr.Zero ? platformHandle : windowFromView;
    }

    /// <summary>
    /// A zero receiver or selector returns false without messaging, so callers can chain zero
    /// results from earlier sends safely.
    /// </summary>
    private static bool RespondsToSelector(IntPtr obj, IntPtr selector)
    {
        if (obj == IntPtr.Zero || selector == IntPtr.Zero)
        {
            return false;
        }

        // Uses the cached respondsToSelector: selector, which is zero unless
        // ObjcSelectors.EnsureInitialized has run.
        return objc_msgSend_bool(obj, ObjcSelectors.RespondsToSelector, selector);
    }

    /// <summary>
    /// Exchange atomically sets the flag and returns the old value, so among concurrent callers
    /// only the first one logs.
    /// </summary>
    private static void ReportVibrancyDiagnostic(bool found, bool applied)
    {
        if (Interlocked.Exchange(ref _vibrancyDiagnosticLogged, 1) != 0)
        {
            return;
        }

        string message = found
            ? applied
                ? "macOS native vibrancy: NSVisualEffectView found, properties applied"
                : "macOS native vibrancy: NSVisualEffectView found, property application incomplete"
            : "macOS native vibrancy: NSVisualEffectView not found";

        // Exceptions thrown by the logger are swallowed so a broken sink cannot turn a successful
        // TryApply into false.
        try
        {
            DiagnosticLogger?.Invoke(message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the once-only flag so the next vibrancy attempt logs again.
    /// </summary>
    internal static void ResetVibrancyDiagnosticForTests()
    {
        Interlocked.Exchange(ref _vibrancyDiagnosticLogged, 0);
    }

    /// <summary>
    /// Caches selector handles by name so each selector is registered once and reused across every
    /// TryApply call.
    /// </summary>
    private static class ObjcSelectors
    {
        internal static IntPtr RespondsToSelector { get; private set; }
        internal static IntPtr Window { get; private set; }
        internal static IntPtr ContentView { get; private set; }
        internal static IntPtr SetOpaque { get; private set; }
        internal static IntPtr SetBackgroundColor { get; private set; }
        internal static IntPtr WindowBackgroundColor { get; private set; }
        internal static IntPtr ClearColor { get; private set; }
        internal static IntPtr IsKindOfClass { get; private set; }
        internal static IntPtr Subviews { get; private set; }
        internal static IntPtr Count { get; private set; }
        internal static IntPtr ObjectAtIndex { get; private set; }
        internal static IntPtr SetMaterial { get; private set; }
        internal static IntPtr SetState { get; private set; }
        internal static IntPtr SetBlendingMode { get; private set; }
        internal static IntPtr SetAppearance { get; private set; }
        internal static IntPtr AppearanceNamed { get; private set; }
        internal static IntPtr StringWithUtf8String { get; private set; }

        internal static void EnsureInitialized()
        {
            // RespondsToSelector serves as the sentinel; registration is not locked, but
            // sel_registerName returns the same selector for the same name, so a repeated run
            // stores identical values.
            if (RespondsToSelector != IntPtr.Zero)
            {
                return;
            }

            RespondsToSelector = sel_registerName("respondsToSelector:");
            Window = sel_registerName("window");
            ContentView = sel_registerName("contentView");
            SetOpaque = sel_registerName("setOpaque:");
            SetBackgroundColor = sel_registerName("setBackgroundColor:");
            WindowBackgroundColor = sel_registerName("windowBackgroundColor");
            ClearColor = sel_registerName("clearColor");
            IsKindOfClass = sel_registerName("isKindOfClass:");
            Subviews = sel_registerName("subviews");
            Count = sel_registerName("count");
            ObjectAtIndex = sel_registerName("objectAtIndex:");
            SetMaterial = sel_registerName("setMaterial:");
            SetState = sel_registerName("setState:");
            SetBlendingMode = sel_registerName("setBlendingMode:");
            SetAppearance = sel_registerName("setAppearance:");
            AppearanceNamed = sel_registerName("appearanceNamed:");
            StringWithUtf8String = sel_registerName("stringWithUTF8String:");
        }
    }
}
