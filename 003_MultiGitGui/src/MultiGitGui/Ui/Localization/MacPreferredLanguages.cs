/*
 * Reads the macOS AppleLanguages array from CoreFoundation preferences for any application and
 * converts each entry to a managed string, keeping the user's order. ReadSnapshot does the work
 * and reports Unavailable when not on macOS, when the value is absent or when any call throws. It
 * reports Empty when there are no non-empty tags, and Available otherwise. Read returns only the
 * tags. The two CFString arguments are created lazily once and reused for every read.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MultiGitGui.Ui.Localization;

/// <summary>
/// Reads the macOS <c>AppleLanguages</c> preference from CoreFoundation (<c>*</c> application preference
/// domain), in user priority order.
/// </summary>
internal static class MacPreferredLanguages
{
    private const string CoreFoundationPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint KCFStringEncodingUtf8 = 0x08000100;

    [DllImport(CoreFoundationPath, EntryPoint = "CFPreferencesCopyAppValue")]
    private static extern nint CFPreferencesCopyAppValue(nint key, nint applicationId);

    [DllImport(CoreFoundationPath, EntryPoint = "CFArrayGetCount")]
    private static extern nint CFArrayGetCount(nint theArray);

    [DllImport(CoreFoundationPath, EntryPoint = "CFArrayGetValueAtIndex")]
    private static extern nint CFArrayGetValueAtIndex(nint theArray, nint index);

    [DllImport(CoreFoundationPath, EntryPoint = "CFStringCreateWithCString")]
    private static extern nint CFStringCreateWithCString(
        nint alloc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string cStr,
        uint encoding);

    [DllImport(CoreFoundationPath, EntryPoint = "CFStringGetCStringPtr")]
    private static extern nint CFStringGetCStringPtr(nint theString, uint encoding);

    [DllImport(CoreFoundationPath, EntryPoint = "CFStringGetLength")]
    private static extern nint CFStringGetLength(nint theString);

    [DllImport(CoreFoundationPath, EntryPoint = "CFStringGetCString")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(nint theString, byte[] buffer, nint bufferSize, uint encoding);

    [DllImport(CoreFoundationPath, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);

    /// <summary>
    /// Created on first use and never released, so every read reuses the same two references.
    /// </summary>
    private static readonly Lazy<nint> AppleLanguagesKey = new(CreateAppleLanguagesKey);
    private static readonly Lazy<nint> AnyApplicationId = new(CreateAnyApplicationId);

    public static IReadOnlyList<string> Read() => ReadSnapshot().Languages;

    internal static MacPreferredLanguagesSnapshot ReadSnapshot()
    {
        if (!OperatingSystem.IsMacOS())
            return new MacPreferredLanguagesSnapshot(MacPreferredLanguagesReadStatus.Unavailable, []);

        // Starts at zero so the finally block releases only a value that was actually returned.
        nint valueRef = IntPtr.Zero;
        try
        {
            // A Copy function transfers ownership of the returned value, which the finally block
            // releases; items fetched from the array below are borrowed and are not released.
            valueRef = CFPreferencesCopyAppValue(AppleLanguagesKey.Value, AnyApplicationId.Value);
            if (valueRef == IntPtr.Zero)
                return new MacPreferredLanguagesSnapshot(MacPreferredLanguagesReadStatus.Unavailable, []);

            var count = CFArrayGetCount(valueRef);
            if (count <= 0)
                return new MacPreferredLanguagesSnapshot(MacPreferredLanguagesReadStatus.Empty, []);

            // The count is native-sized; the cast only sets the list's initial capacity.
            var tags = new List<string>((int)count);
            for (nint index = 0; index < count; index++)
            {
                var itemRef = CFArrayGetValueAtIndex(valueRef, index);
                var tag = CFStringToManaged(itemRef);
                // Null or empty strings are skipped, so an array holding only unreadable items
                // reports Empty.
                if (!string.IsNullOrEmpty(tag))
                    tags.Add(tag);
            }

            return tags.Count == 0
                ? new MacPreferredLanguagesSnapshot(MacPreferredLanguagesReadStatus.Empty, tags)
                : new MacPreferredLanguagesSnapshot(MacPreferredLanguagesReadStatus.Available, tags);
        }
        catch
        {
            // Any exception, including an overflow while sizing one item's buffer, discards every
            // tag gathered so far.
            return new MacPreferredLanguagesSnapshot(MacPreferredLanguagesReadStatus.Unavailable, []);
        }
        finally
        {
            if (valueRef != IntPtr.Zero)
                CFRelease(valueRef);
        }
    }

    private static nint CreateAppleLanguagesKey() =>
        CFStringCreateWithCString(IntPtr.Zero, "AppleLanguages", KCFStringEncodingUtf8);

    private static nint CreateAnyApplicationId() =>
        CFStringCreateWithCString(IntPtr.Zero, "*", KCFStringEncodingUtf8);

    private static string? CFStringToManaged(nint stringRef)
    {
        if (stringRef == IntPtr.Zero)
            return null;

        // Fast path: CoreFoundation may return a pointer into the string's own storage, but it may
        // also return zero, in which case the string is copied out below.
        var cStringPtr = CFStringGetCStringPtr(stringRef, KCFStringEncodingUtf8);
        if (cStringPtr != IntPtr.Zero)
            return Marshal.PtrToStringUTF8(cStringPtr);

        var length = CFStringGetLength(stringRef);
        if (length <= 0)
            return string.Empty;

        // Four bytes per UTF-16 unit plus one for the terminator; a 7-unit "zh-Hans" gets a
        // 29-byte buffer. The checked cast turns an overflowing size into an exception.
        var bufferSize = checked((int)length * 4 + 1);
        var buffer = new byte[bufferSize];
        if (!CFStringGetCString(stringRef, buffer, bufferSize, KCFStringEncodingUtf8))
            return null;

        // Only bytes before the first zero are decoded; if there is no zero, the whole buffer is
        // used.
        var terminator = Array.IndexOf<byte>(buffer, 0);
        var byteCount = terminator < 0 ? buffer.Length : terminator;
        return Encoding.UTF8.GetString(buffer, 0, byteCount);
    }
}
