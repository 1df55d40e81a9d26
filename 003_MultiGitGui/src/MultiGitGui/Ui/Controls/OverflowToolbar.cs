using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// A toolbar strip that never pushes its neighbours: content wider than the room it gets is cut off
/// at the end and an overflow button appears; each click on it scrolls the strip one view further,
/// and back to the start after the end. The mouse wheel scrolls the strip as well.
/// </summary>
public sealed class OverflowToolbar : ContentControl
{
    public OverflowToolbar()
    {
        Template = new FuncControlTemplate<OverflowToolbar>(static (_, scope) => BuildTemplate(scope));
    }

    private static Control BuildTemplate(INameScope scope)
    {
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentTemplateProperty));
        scope.Register(presenter.Name, presenter);

        var strip = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = presenter,
        };

        var more = new Button
        {
            Content = "⋯",
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        more.Classes.Add("toolbar");
        more.Bind(ToolTip.TipProperty, new ReflectionBinding("L[ToolbarOverflow]") { Source = Loc.Instance });
        Grid.SetColumn(more, 1);

        strip.ScrollChanged += (_, _) => more.IsVisible = strip.Extent.Width > strip.Viewport.Width + 0.5;
        strip.SizeChanged += (_, _) => more.IsVisible = strip.Extent.Width > strip.Viewport.Width + 0.5;
        more.Click += (_, _) =>
        {
            var end = Math.Max(0, strip.Extent.Width - strip.Viewport.Width);
            var next = strip.Offset.X >= end - 0.5 ? 0 : Math.Min(end, strip.Offset.X + strip.Viewport.Width);
            strip.Offset = new Vector(next, strip.Offset.Y);
        };

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { strip, more },
        };
    }
}
