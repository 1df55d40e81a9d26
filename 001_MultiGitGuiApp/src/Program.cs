/*
 * Entry point that raises the thread pool's minimum worker count, enforces a single running
 * instance and then runs the Avalonia desktop lifetime. A second instance asks the primary to
 * activate and exits with 0, while any unhandled failure is passed to CrashReporter and returns 1.
 * BuildAvaloniaApp holds the platform options used for every start.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using MultiGitGui.App.Services;

namespace MultiGitGui.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            ThreadPool.GetMinThreads(out int workerMin, out int ioMin);
            // Twice the processor count, clamped to 8..64: 4 cores give 8, 16 cores give 32, and
            // 48 cores give 96, which is capped at 64.
            int suggestedMin = Math.Clamp(Environment.ProcessorCount * 2, 8, 64);
            if (workerMin < suggestedMin)
            {
                // Only the worker minimum is raised; the I/O minimum is kept, and a larger
                // existing minimum is never lowered.
                ThreadPool.SetMinThreads(suggestedMin, ioMin);
            }

            SingleInstanceCoordinator? coordinator = null;
            bool isPrimary = true;
            try
            {
                coordinator = new SingleInstanceCoordinator();
                // Failing to acquire means another instance holds the lock, so this process only
                // signals it and then exits.
                if (!coordinator.TryAcquire())
                {
                    coordinator.NotifyPrimaryToActivate();
                    coordinator.Dispose();
                    coordinator = null;
                    isPrimary = false;
                }
            }
            catch (Exception)
            {
                // If anything in the coordination block throws, including the notify call,
                // isPrimary stays true and the app starts without single-instance coordination.
                coordinator?.Dispose();
                coordinator = null;
            }

            if (!isPrimary)
            {
                return 0;
            }

            // Hands the held coordinator, or null, to App so it stays alive for the whole UI
            // lifetime.
            App.SingleInstance = coordinator;

            try
            {
                return BuildAvaloniaApp()
                    .StartWithClassicDesktopLifetime(args);
            }
            finally
            {
                // Released only after the desktop lifetime returns, so the single-instance lock is
                // held while the UI runs.
                coordinator?.Dispose();
            }
        }
        catch (Exception ex)
        {
            CrashReporter.Report(ex);
            return 1;
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        // Popups are drawn as overlays inside the window on Windows and X11, and only warnings and
        // more severe log events are written to trace.
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Win32PlatformOptions
            {
                OverlayPopups = true
            })
            .With(new X11PlatformOptions
            {
                OverlayPopups = true
            })
            .With(MacOsRendererOptions.CreatePlatformOptions())
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
        
        return builder;
    }
}
