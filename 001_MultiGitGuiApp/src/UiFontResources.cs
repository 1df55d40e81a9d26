/*
 * Writes font families, font sizes and control metrics into the application's resource dictionary
 * from the UI options, so styles that look these keys up follow the user's size settings. Apply
 * sets the two fallback font families and copies the four base sizes. It then derives heading,
 * badge and label sizes and clamped control heights from them. Each call overwrites every key it
 * touches, so calling it again after a settings change replaces the earlier values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.App;

internal static class UiFontResources
{
    /// <summary>
    /// This is a comma-separated fallback chain: the first installed face is used, ending in the
    /// generic sans-serif family.
    /// </summary>
    private static readonly FontFamily UiFontFamily = new(
        "Inter,Noto Sans,DejaVu Sans,FreeSans,PingFang SC,Hiragino Sans GB,Heiti SC,sans-serif");

    private static readonly FontFamily MonoFontFamily = new(
        "Cascadia Mono,Consolas,Menlo,Sarasa Mono SC,Sarasa Fixed SC,Noto Sans Mono CJK SC,Source Han Mono SC,DejaVu Sans Mono,Noto Sans Mono,FreeMono,monospace");

    public const string UiFontSizeKey = "MggUiFontSize";
    public const string SidebarFontSizeKey = "MggSidebarFontSize";
    public const string ContentFontSizeKey = "MggContentFontSize";
    public const string MonoFontSizeKey = "MggMonoFontSize";
    public const string HeadingFontSizeKey = "MggHeadingFontSize";
    public const string BadgeFontSizeKey = "MggBadgeFontSize";
    public const string FieldLabelFontSizeKey = "MggFieldLabelFontSize";
    public const string TitleFontSizeKey = "MggTitleFontSize";
    public const string UiFontFamilyKey = "MggUiFontFamily";
    public const string MonoFontFamilyKey = "MggMonoFontFamily";
    /// <summary>
    /// Keys from here down without the Mgg prefix are written under these exact names, so anything
    /// else looking up the same name receives these values.
    /// </summary>
    public const string FluentTreeIndentKey = "TreeViewItemIndent";
    public const string FluentTreeMinHeightKey = "TreeViewItemMinHeight";
    public const string ButtonPaddingKey = "ButtonPadding";
    public const string ToolbarButtonPaddingKey = "ToolbarButtonPadding";
    public const string PrimaryButtonPaddingKey = "PrimaryButtonPadding";
    public const string ToolbarButtonMinHeightKey = "ToolbarButtonMinHeight";
    public const string CheckBoxMinHeightKey = "CheckBoxMinHeight";
    public const string RadioButtonMinHeightKey = "RadioButtonMinHeight";
    public const string TabItemMinHeightKey = "TabItemMinHeight";
    public const string TabItemHeaderFontSizeKey = "TabItemHeaderFontSize";
    public const string TabItemHeaderMarginKey = "TabItemHeaderMargin";
    public const string TextControlMinHeightKey = "TextControlThemeMinHeight";
    public const string TextControlPaddingKey = "TextControlThemePadding";
    public const string DataGridRowHeightKey = "MggDataGridRowHeight";
    public const string DenseRowHeightKey = "MggDenseRowHeight";

    public static void Apply(Application application, UiOptions ui)
    {
        var resources = application.Resources;
        EnsureFontFallbacks(resources);
        Set(resources, UiFontSizeKey, ui.UiFontSize);
        Set(resources, SidebarFontSizeKey, ui.SidebarFontSize);
        Set(resources, ContentFontSizeKey, ui.ContentFontSize);
        Set(resources, MonoFontSizeKey, ui.MonoFontSize);
        Set(resources, HeadingFontSizeKey, ui.UiFontSize + 2);
        // Badges track the smaller of the sidebar and content sizes, one point below it and never
        // under 9; sidebar 12 and content 10 give 9.
        Set(resources, BadgeFontSizeKey, Math.Max(9, Math.Min(ui.SidebarFontSize, ui.ContentFontSize) - 1));
        Set(resources, FieldLabelFontSizeKey, Math.Max(9, ui.ContentFontSize - 1));
        Set(resources, TitleFontSizeKey, ui.UiFontSize + 2);

        // The indent is the sidebar size minus 6, limited to 4..8: size 13 gives 7, and size 16
        // gives 8. Math.Round rounds halves to even, so size 10.5 gives 4.5, which becomes 4.
        Set(resources, FluentTreeIndentKey, Math.Clamp(Math.Round(ui.SidebarFontSize - 6), 4, 8));
        Set(resources, FluentTreeMinHeightKey, Math.Clamp(Math.Round(ui.SidebarFontSize + 8), 20, 24));

        // Checkboxes and radio buttons share one minimum height: the UI size plus 8, clamped to
        // 20..26, so size 13 gives 21.
        var checkHeight = Math.Clamp(Math.Round(ui.UiFontSize + 8), 20, 26);
        Set(resources, CheckBoxMinHeightKey, checkHeight);
        Set(resources, RadioButtonMinHeightKey, checkHeight);

        Set(resources, TabItemHeaderFontSizeKey, ui.UiFontSize);
        Set(resources, TabItemMinHeightKey, Math.Clamp(Math.Round(ui.UiFontSize + 14), 24, 32));
        resources[TabItemHeaderMarginKey] = new Thickness(8, 0);

        // The button paddings, tab header margin and text box padding are fixed and do not scale
        // with font size.
        resources[ButtonPaddingKey] = new Thickness(6, 3);
        resources[ToolbarButtonPaddingKey] = new Thickness(6, 2);
        resources[PrimaryButtonPaddingKey] = new Thickness(14, 3);
        Set(resources, ToolbarButtonMinHeightKey, Math.Clamp(Math.Round(ui.UiFontSize + 12), 24, 28));

        // Content size 13 gives a grid row of 25 and a dense row of 19.
        Set(resources, DataGridRowHeightKey, Math.Clamp(Math.Round(ui.ContentFontSize + 12), 24, 30));
        Set(resources, DenseRowHeightKey, Math.Clamp(Math.Round(ui.ContentFontSize + 6), 18, 24));

        Set(resources, TextControlMinHeightKey, Math.Clamp(Math.Round(ui.UiFontSize + 16), 26, 34));
        resources[TextControlPaddingKey] = new Thickness(8, 0);

        // Both spellings of the default content font size key are set to the UI size.
        Set(resources, "ContentControlThemeFontSize", ui.UiFontSize);
        Set(resources, "ControlContentThemeFontSize", ui.UiFontSize);
    }

    private static void EnsureFontFallbacks(IResourceDictionary resources)
    {
        resources[UiFontFamilyKey] = UiFontFamily;
        resources[MonoFontFamilyKey] = MonoFontFamily;
    }

    private static void Set(IResourceDictionary resources, string key, double value)
        => resources[key] = value;
}
