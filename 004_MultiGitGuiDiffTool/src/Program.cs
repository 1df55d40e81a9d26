using Avalonia;

namespace MultiGitGui.DiffTool;

internal static class Program
{
    /// <summary>
    /// The exit code is the one DiffToolApp hands to Shutdown: 0 for a resolved merge or a plain
    /// close, otherwise the code the window set.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DiffToolApp>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
