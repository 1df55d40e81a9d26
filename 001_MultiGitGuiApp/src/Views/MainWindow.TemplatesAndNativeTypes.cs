/*
 * Supplies the main window's reusable templates and small value types for native window shapes.
 */
namespace MultiGitGui.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Gerrit;

public partial class MainWindow : Window
{
    private static readonly FuncTemplate<Control> GerritHelperTemplate =
        new(() => new GerritHelperView());

    /// <summary>
    /// ClipToBounds false lets items draw past the panel's edge, with 8 units of spacing between
    /// items.
    /// </summary>
    private static readonly FuncTemplate<Panel?> HorizontalItemsPanelTemplate =
        new(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            ClipToBounds = false,
        });

    /// <summary>
    /// As a record struct, two keys are equal only when all six fields match.
    /// </summary>
    private readonly record struct NativeShapeKey(
        nint Handle,
        WindowState State,
        int Width,
        int Height,
        uint Dpi,
        CornerRadius Radius);

    private struct NativePoint
    {
        public int X;
        public int Y;

        public NativePoint(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
