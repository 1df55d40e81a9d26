/*
 * Lets managed code send Objective-C messages to AppKit objects held as raw pointers. Each
 * objc_msgSend import binds the same runtime entry point with one fixed argument and return shape,
 * and callers must pick the one that matches the selector's real signature. EnsureInitialized
 * registers selector handles once into static fields that the other members share, so it must run
 * before them; IsTransparencyEnabled calls it itself. Before that, Responds sees zero selectors
 * and returns false, so the guarded helpers do nothing. Send is unguarded and is paired with a
 * Responds check.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MultiGitGui.Ui.Platform.NativeBackdrop;

[SupportedOSPlatform("macos")]
internal static class MacNative
{
    /// <summary>
    /// Returns the class object for a name, or zero when no such class is registered in the
    /// process; callers check for zero before messaging.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string name);

    /// <summary>
    /// The objc_msgSend variants differ only in managed signature; a mismatch with the selector's
    /// real argument or return types corrupts the call, so a new shape needs its own declaration.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_ptr0(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_ptr1(IntPtr receiver, IntPtr selector, IntPtr arg);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_index(IntPtr receiver, IntPtr selector, nuint index);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nuint objc_msgSend_nuint(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// Objective-C BOOL comes back as a single byte, hence the I1 marshalling for both bool
    /// variants.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool1(IntPtr receiver, IntPtr selector, IntPtr arg);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool0(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern long objc_msgSend_long0(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// The long argument carries the 64-bit NSInteger taken by setters such as setMaterial: and
    /// setState:.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_voidLong(IntPtr receiver, IntPtr selector, long value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_voidPtr(IntPtr receiver, IntPtr selector, IntPtr value);

    /// <summary>
    /// The string is passed as null-terminated UTF-8, the encoding stringWithUTF8String: expects.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_utf8(
        IntPtr receiver,
        IntPtr selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string utf8);

    /// <summary>
    /// Selector handles stay zero until EnsureInitialized fills them; the ones needed outside this
    /// class are exposed as properties below.
    /// </summary>
    private static IntPtr _respondsToSelector;
    private static IntPtr _window;
    private static IntPtr _isKindOfClass;
    private static IntPtr _subviews;
    private static IntPtr _count;
    private static IntPtr _objectAtIndex;
    private static IntPtr _appearanceNamed;
    private static IntPtr _stringWithUtf8;
    private static IntPtr _sharedWorkspace;
    private static IntPtr _reduceTransparency;

    internal static IntPtr ContentView { get; private set; }
    internal static IntPtr SetMaterial { get; private set; }
    internal static IntPtr SetState { get; private set; }
    internal static IntPtr SetBlendingMode { get; private set; }
    internal static IntPtr SetAppearance { get; private set; }
    internal static IntPtr WindowNumber { get; private set; }

    internal static void EnsureInitialized()
    {
        // _respondsToSelector is assigned first, so a non-zero value means registration already
        // ran; registering the same name again yields the same selector anyway.
        if (_respondsToSelector != IntPtr.Zero)
        {
            return;
        }

        _respondsToSelector = sel_registerName("respondsToSelector:");
        _window = sel_registerName("window");
        ContentView = sel_registerName("contentView");
        _isKindOfClass = sel_registerName("isKindOfClass:");
        _subviews = sel_registerName("subviews");
        _count = sel_registerName("count");
        _objectAtIndex = sel_registerName("objectAtIndex:");
        SetMaterial = sel_registerName("setMaterial:");
        SetState = sel_registerName("setState:");
        SetBlendingMode = sel_registerName("setBlendingMode:");
        SetAppearance = sel_registerName("setAppearance:");
        WindowNumber = sel_registerName("windowNumber");
        _appearanceNamed = sel_registerName("appearanceNamed:");
        _stringWithUtf8 = sel_registerName("stringWithUTF8String:");
        _sharedWorkspace = sel_registerName("sharedWorkspace");
        _reduceTransparency = sel_registerName("accessibilityDisplayShouldReduceTransparency");
    }

    internal static bool IsTransparencyEnabled()
    {
        // Any missing class, nil workspace or thrown exception counts as transparency enabled;
        // only an explicit reduce-transparency answer returns false.
        try
        {
            // The material is only disabled when macOS explicitly asks for
            // reduced transparency.
            EnsureInitialized();
            var workspaceClass = objc_getClass("NSWorkspace");
            if (workspaceClass == IntPtr.Zero)
            {
                return true;
            }

            var workspace = Send(workspaceClass, _sharedWorkspace);
            return workspace == IntPtr.Zero || !objc_msgSend_bool0(workspace, _reduceTransparency);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The platform handle may be a view that answers window, or already the window; when it does
    /// not respond, or window returns nil, the handle is returned unchanged.
    /// </summary>
    internal static IntPtr ResolveNsWindow(IntPtr platformHandle)
    {
        if (!Responds(platformHandle, _window))
        {
            return platformHandle;
        }

        var nsWindow = Send(platformHandle, _window);
        return nsWindow == IntPtr.Zero ? platformHandle : nsWindow;
    }

    /// <summary>
    /// Depth-first, pre-order search from rootView for the first NSVisualEffectView; returns zero
    /// when the class is not loaded or none is found.
    /// </summary>
    internal static IntPtr FindVisualEffectView(IntPtr rootView)
    {
        var effectClass = objc_getClass("NSVisualEffectView");
        if (effectClass == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        // The view hierarchy is shallow, but the explicit stack avoids recursion
        // on unusual plugin-owned windows or Avalonia's private native wrappers.
        var stack = new Stack<IntPtr>();
        stack.Push(rootView);
        while (stack.Count > 0)
        {
            var view = stack.Pop();
            // isKindOfClass: also matches subclasses of NSVisualEffectView.
            if (Responds(view, _isKindOfClass) && objc_msgSend_bool1(view, _isKindOfClass, effectClass))
            {
                return view;
            }

            if (!Responds(view, _subviews))
            {
                continue;
            }

            var subviews = Send(view, _subviews);
            // Any object that cannot report its children is skipped rather than failing the
            // search.
            if (subviews == IntPtr.Zero || !Responds(subviews, _count) || !Responds(subviews, _objectAtIndex))
            {
                continue;
            }

            var count = objc_msgSend_nuint(subviews, _count);
            // Counting down and pushing index - 1 means child 0 is pushed last and popped first,
            // so children are visited in their own order; for count 3 the pushes are 2, 1, 0.
            // Testing index > 0 also keeps the unsigned index from wrapping below zero.
            for (var index = count; index > 0; index--)
            {
                var child = objc_msgSend_index(subviews, _objectAtIndex, index - 1);
                if (child != IntPtr.Zero)
                {
                    stack.Push(child);
                }
            }
        }

        return IntPtr.Zero;
    }

    internal static IntPtr CreateAppearance(bool isDark)
    {
        var appearanceClass = objc_getClass("NSAppearance");
        var stringClass = objc_getClass("NSString");
        if (appearanceClass == IntPtr.Zero || stringClass == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        var name = objc_msgSend_utf8(
            stringClass,
            _stringWithUtf8,
            isDark ? "NSAppearanceNameDarkAqua" : "NSAppearanceNameAqua");

        // Returns zero when the string cannot be built or appearanceNamed: does not know the name.
        return name == IntPtr.Zero ? IntPtr.Zero : objc_msgSend_ptr1(appearanceClass, _appearanceNamed, name);
    }

    /// <summary>
    /// Zero target or selector short-circuits to false, so no message is sent for nil objects or
    /// unregistered selectors.
    /// </summary>
    internal static bool Responds(IntPtr target, IntPtr selector) =>
        target != IntPtr.Zero && selector != IntPtr.Zero && objc_msgSend_bool1(target, _respondsToSelector, selector);

    internal static IntPtr Send(IntPtr target, IntPtr selector) => objc_msgSend_ptr0(target, selector);

    internal static void SendLong(IntPtr target, IntPtr selector, long value)
    {
        if (Responds(target, selector))
        {
            objc_msgSend_voidLong(target, selector, value);
        }
    }

    /// <summary>
    /// Returns 0 when the target does not respond, so callers must treat 0 as no answer.
    /// </summary>
    internal static long SendLongResult(IntPtr target, IntPtr selector) =>
        Responds(target, selector) ? objc_msgSend_long0(target, selector) : 0;

    internal static void SendPtr(IntPtr target, IntPtr selector, IntPtr value)
    {
        if (Responds(target, selector))
        {
            objc_msgSend_voidPtr(target, selector, value);
        }
    }
}
