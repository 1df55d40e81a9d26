using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// The button that maximizes the content area over the side panels and restores it. It binds to the
/// data context's <c>ToggleContentMaximizedCommand</c> and <c>IsContentMaximized</c>, which the
/// content tabs' view models forward from the window layout.
/// </summary>
public sealed class ContentMaximizeButton : Button
{
    private static readonly Geometry MaximizeIcon = Geometry.Parse("M0,4 V0 H4 M8,0 H12 V4 M12,8 V12 H8 M4,12 H0 V8");
    private static readonly Geometry RestoreIcon = Geometry.Parse("M4,0 V4 H0 M8,0 V4 H12 M12,8 H8 V12 M0,8 H4 V12");

    public ContentMaximizeButton()
    {
        Classes.Add("toolbar");
        Bind(CommandProperty, new ReflectionBinding("ToggleContentMaximizedCommand"));
        // The second input only makes the tooltip re-read its text after a language switch.
        Bind(ToolTip.TipProperty, new MultiBinding
        {
            Converter = ContentMaximizeTipConverter.Instance,
            Bindings =
            {
                new ReflectionBinding("IsContentMaximized"),
                new ReflectionBinding("L") { Source = Loc.Instance },
            },
        });

        var icon = new Path { Width = 12, Height = 12, StrokeThickness = 1.2 };
        icon.Bind(Shape.StrokeProperty, this.GetObservable(ForegroundProperty));
        icon.Bind(Path.DataProperty, new ReflectionBinding("IsContentMaximized")
        {
            Converter = new FuncValueConverter<bool, Geometry>(maximized => maximized ? RestoreIcon : MaximizeIcon),
        });
        Content = icon;
    }

    protected override Type StyleKeyOverride => typeof(Button);
}
