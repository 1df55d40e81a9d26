using Avalonia.Media;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Text decorations measured in whole pixels, so a link underline stays one crisp pixel a fixed step
/// under the baseline at any font size.
/// </summary>
public static class AlignedTextDecorations
{
    public static TextDecorationCollection Underline { get; } =
    [
        new TextDecoration
        {
            Location = TextDecorationLocation.Underline,
            StrokeThickness = 1,
            StrokeThicknessUnit = TextDecorationUnit.Pixel,
            StrokeOffset = 1,
            StrokeOffsetUnit = TextDecorationUnit.Pixel,
        },
    ];
}
