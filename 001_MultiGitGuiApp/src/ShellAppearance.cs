/*
 * Compares the UI section of two settings snapshots and reports which groups of appearance state
 * changed, so a caller can refresh only the parts of the shell that need it. Each check looks at
 * one field or a few. The visual-effects check folds four of them together, and the chrome check
 * folds theme, language, fonts and visual effects into one answer.
 */
using MultiGitGui.Core.Settings;

namespace MultiGitGui.App;

internal static class ShellAppearance
{
    public static bool NeedsTheme(AppSettings previous, AppSettings next)
        => previous.Ui.Theme != next.Ui.Theme;

    /// <summary>
    /// The comparison is ordinal, so a change only in letter case, such as en-US to en-us, still
    /// counts as a change.
    /// </summary>
    public static bool NeedsLanguage(AppSettings previous, AppSettings next)
        => !string.Equals(previous.Ui.Language, next.Ui.Language, StringComparison.Ordinal);

    /// <summary>
    /// Only the four base sizes are compared. Heading, badge, label and row sizes are derived from
    /// them in UiFontResources.
    /// </summary>
    public static bool NeedsFonts(AppSettings previous, AppSettings next)
        => previous.Ui.UiFontSize != next.Ui.UiFontSize
           || previous.Ui.SidebarFontSize != next.Ui.SidebarFontSize
           || previous.Ui.ContentFontSize != next.Ui.ContentFontSize
           || previous.Ui.MonoFontSize != next.Ui.MonoFontSize;

    public static bool NeedsApplyVisualEffects(AppSettings previous, AppSettings next)
        => previous.Ui.EnableVisualEffects != next.Ui.EnableVisualEffects;

    public static bool NeedsLiveBackdrop(AppSettings previous, AppSettings next)
        => previous.Ui.EnableLiveBackdrop != next.Ui.EnableLiveBackdrop;

    public static bool NeedsReduceMotion(AppSettings previous, AppSettings next)
        => previous.Ui.ReduceMotion != next.Ui.ReduceMotion;

    public static bool NeedsWallpaper(AppSettings previous, AppSettings next)
        => !string.Equals(previous.Ui.WallpaperPath, next.Ui.WallpaperPath, StringComparison.Ordinal);

    public static bool NeedsVisualEffects(AppSettings previous, AppSettings next)
        => NeedsApplyVisualEffects(previous, next)
           || NeedsLiveBackdrop(previous, next)
           || NeedsReduceMotion(previous, next)
           || NeedsWallpaper(previous, next);

    public static bool NeedsChrome(AppSettings previous, AppSettings next)
        => NeedsTheme(previous, next)
           || NeedsLanguage(previous, next)
           || NeedsFonts(previous, next)
           || NeedsVisualEffects(previous, next);
}
