/*
 * One shared title-bar margin: 10 left, 8 right, none vertically.
 */
using Avalonia;

namespace MultiGitGui.App;

internal static class WindowChromeMetrics
{
    public static readonly Thickness TitleBarLeadingMargin = new(10, 0, 8, 0);
}
