using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

// Test classes run one at a time: the view models reach Dispatcher.UIThread from any thread, and a
// reach from another class's test while the session sets up the next test's dispatcher takes it
// from the session's thread, which ends the session.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiGitGui.Tests;

/// <summary>
/// One headless Avalonia session (Skia drawing) shared by the UI tests; each test runs its body on
/// the session's UI thread. xunit 2 has no Avalonia runner, so the session is started here. The
/// application is the program's own App (App.axaml: Fluent, DataGrid theme, base resources and styles).
/// </summary>
internal static class HeadlessUi
{
    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(HeadlessUi)));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<MultiGitGui.App.App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static void Run(Func<Task> body) =>
        Session.Value.Dispatch(async () =>
        {
            await body();
            return true;
        }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>The colour of one pixel of a captured frame.</summary>
    public static Color Pixel(WriteableBitmap frame, int x, int y)
    {
        using var buffer = frame.Lock();
        var offset = y * buffer.RowBytes + x * 4;
        byte At(int i) => Marshal.ReadByte(buffer.Address, offset + i);
        return buffer.Format == PixelFormat.Rgba8888
            ? Color.FromRgb(At(0), At(1), At(2))
            : Color.FromRgb(At(2), At(1), At(0));
    }
}
