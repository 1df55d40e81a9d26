/*
 * Builds in code the visual tree of a MenuItem template: a padded border around a five-column grid
 * for the toggle icon, icon, header, input gesture text and submenu chevron, plus a popup that
 * shows the child items inside a shadow border, a blurred glass border and a scroll viewer. Each
 * named part is registered in the given name scope under its PART_ name. Fixed values are set at
 * Template priority. Theme values come from resources, either read once through FindStaticResource
 * or followed through BindResource. CreateColumn puts the fixed columns into shared size groups so
 * that sibling items line up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using MultiGitGui.Ui.Controls;
using Path = Avalonia.Controls.Shapes.Path;

namespace MultiGitGui.Ui.Themes;

/// <summary>
/// Template of a menu item with icons, header, input gesture text, submenu chevron and submenu popup.
/// </summary>
public static partial class MenuItemTemplates
{
    /// <summary>
    /// Returns a Panel whose two children are the item's border and its submenu popup, so the popup
    /// sits beside the row rather than inside the grid.
    /// </summary>
    public static Control BuildMenuItemTemplate(MenuItem item, INameScope scope)
    {
        var root = new Panel();

        var layoutRoot = new Border { Name = "PART_LayoutRoot" };
        root.Children.Add(layoutRoot);
        scope.Register("PART_LayoutRoot", layoutRoot);
        // These TemplateBindings pass the MenuItem's own padding, background, border and corner
        // radius to the border, so values set on the item appear on this row.
        layoutRoot.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        layoutRoot.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        layoutRoot.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        layoutRoot.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        layoutRoot.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        var grid = new Grid();
        layoutRoot.Child = grid;
        // Column order is fixed: 0 toggle icon, 1 icon, 2 header, 3 gesture text, 4 chevron. The
        // Auto columns carry group names, and the submenu's ItemsPresenter is a shared size scope,
        // so each group takes the widest width among sibling items. The star column has no group
        // and takes whatever width is left.
        grid.ColumnDefinitions.Add(CreateColumn(GridLength.Auto, "ToggleIcon"));
        grid.ColumnDefinitions.Add(CreateColumn(GridLength.Auto, "MenuItemIcon"));
        grid.ColumnDefinitions.Add(CreateColumn(new GridLength(1, GridUnitType.Star), null));
        grid.ColumnDefinitions.Add(CreateColumn(GridLength.Auto, "MenuItemIGT"));
        grid.ColumnDefinitions.Add(CreateColumn(GridLength.Auto, "MenuItemChevron"));

        var toggleIconPresenter = new ContentControl();
        grid.Children.Add(toggleIconPresenter);
        toggleIconPresenter.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
        toggleIconPresenter.Name = "PART_ToggleIconPresenter";
        scope.Register("PART_ToggleIconPresenter", toggleIconPresenter);
        // Starts hidden. Unlike the icon presenter below, this presenter gets no Content binding
        // in this template.
        toggleIconPresenter.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
        // The theme becomes null if the resource is missing or is not a ControlTheme, because both
        // the lookup and the as cast give null.
        toggleIconPresenter.SetValue(StyledElement.ThemeProperty, FindStaticResource(item, "FluentMenuItemIconTheme") as ControlTheme, BindingPriority.Template);
        BindResource(toggleIconPresenter, Layoutable.MarginProperty, "MenuIconPresenterMargin");

        var iconPresenter = new ContentControl();
        grid.Children.Add(iconPresenter);
        iconPresenter.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
        iconPresenter.Name = "PART_IconPresenter";
        scope.Register("PART_IconPresenter", iconPresenter);
        iconPresenter.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
        iconPresenter.SetValue(StyledElement.ThemeProperty, FindStaticResource(item, "FluentMenuItemIconTheme") as ControlTheme, BindingPriority.Template);
        // The Icon property of the MenuItem fills this presenter.
        iconPresenter.Bind(ContentControl.ContentProperty, new TemplateBinding(MenuItem.IconProperty));
        BindResource(iconPresenter, Layoutable.MarginProperty, "MenuIconPresenterMargin");

        var headerPresenter = new ContentPresenter();
        grid.Children.Add(headerPresenter);
        headerPresenter.Name = "PART_HeaderPresenter";
        scope.Register("PART_HeaderPresenter", headerPresenter);
        // The header content and template come from HeaderedSelectingItemsControl properties,
        // which MenuItem inherits.
        headerPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(HeaderedSelectingItemsControl.HeaderProperty));
        headerPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(HeaderedSelectingItemsControl.HeaderTemplateProperty));
        headerPresenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        headerPresenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        headerPresenter.SetValue(Grid.ColumnProperty, 2, BindingPriority.Template);

        var inputGestureText = new TextBlock();
        grid.Children.Add(inputGestureText);
        inputGestureText.Name = "PART_InputGestureText";
        scope.Register("PART_InputGestureText", inputGestureText);
        inputGestureText.SetValue(Grid.ColumnProperty, 3, BindingPriority.Template);
        BindResource(inputGestureText, Layoutable.MarginProperty, "MenuInputGestureTextMargin");
        inputGestureText.Bind(TextBlock.TextProperty, new TemplateBinding(MenuItem.InputGestureProperty)
        {
            Converter = FindStaticResource(item, "KeyGestureConverter") as IValueConverter
        });
        inputGestureText.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
        inputGestureText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        BindResource(inputGestureText, TextBlock.ForegroundProperty, "MenuFlyoutItemKeyboardAcceleratorTextForeground");

        var chevronPath = new Path();
        grid.Children.Add(chevronPath);
        chevronPath.Name = "PART_ChevronPath";
        scope.Register("PART_ChevronPath", chevronPath);
        // Uniform stretch scales the chevron geometry to fit the 8 by 16 box while keeping its
        // aspect ratio.
        chevronPath.SetValue(Shape.StretchProperty, Stretch.Uniform, BindingPriority.Template);
        chevronPath.SetValue(Layoutable.WidthProperty, 8d, BindingPriority.Template);
        chevronPath.SetValue(Layoutable.HeightProperty, 16d, BindingPriority.Template);
        chevronPath.SetValue(Path.DataProperty, FindStaticResource(item, "MenuItemChevronPathData") as Geometry, BindingPriority.Template);
        BindResource(chevronPath, Shape.FillProperty, "MenuFlyoutSubItemChevron");
        BindResource(chevronPath, Layoutable.MarginProperty, "MenuFlyoutItemChevronMargin");
        chevronPath.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        chevronPath.SetValue(Grid.ColumnProperty, 4, BindingPriority.Template);

        var popup = new Popup();
        root.Children.Add(popup);
        popup.Name = "PART_Popup";
        scope.Register("PART_Popup", popup);
        popup.SetValue(Popup.WindowManagerAddShadowHintProperty, false, BindingPriority.Template);
        // RightEdgeAlignedTop opens the submenu to the right of the item, with its top aligned to
        // the item's top.
        popup.SetValue(Popup.PlacementProperty, PlacementMode.RightEdgeAlignedTop, BindingPriority.Template);
        BindResource(popup, Popup.HorizontalOffsetProperty, "MenuFlyoutSubItemPopupHorizontalOffset");
        // Light dismiss is off, so a click outside does not close the popup by itself. Closing
        // depends on IsSubMenuOpen, which the next line binds.
        popup.SetValue(Popup.IsLightDismissEnabledProperty, false, BindingPriority.Template);
        // The binding is TwoWay, so opening or closing the popup updates IsSubMenuOpen, and a
        // change to IsSubMenuOpen opens or closes the popup.
        popup.Bind(Popup.IsOpenProperty, new TemplateBinding(MenuItem.IsSubMenuOpenProperty) { Mode = BindingMode.TwoWay });

        var shadowBorder = new ContinuousCornerBorder();
        popup.Child = shadowBorder;
        // The background has an alpha of 0x00 and is fully transparent. The border only carries
        // the box shadow and the margin.
        shadowBorder.SetValue(ContinuousCornerBorder.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
        shadowBorder.SetValue(ContinuousCornerBorder.BorderThicknessProperty, new Thickness(0, 0, 0, 0), BindingPriority.Template);
        // The right and bottom margins leave 12 pixels of popup space beyond the glass border, and
        // ClipToBounds is false, so the shadow can draw there.
        shadowBorder.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 12, 12), BindingPriority.Template);
        BindResource(shadowBorder, ContinuousCornerBorder.CornerRadiusProperty, "OverlayCornerRadius");
        BindResource(shadowBorder, ContinuousCornerBorder.BoxShadowProperty, "MggFlyoutShadow");
        shadowBorder.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);

        // The glass border draws the visible surface. It has a 20-pixel backdrop blur, and a
        // resource turns the blur on or off. It clips its children to its bounds, and its MaxWidth
        // sets the widest the submenu can be.
        var glassBorder = new PopupGlassBorder();
        shadowBorder.Child = glassBorder;
        BindResource(glassBorder, ContinuousCornerBorder.BackgroundProperty, "MggPopoverBackgroundBrush");
        BindResource(glassBorder, ContinuousCornerBorder.BorderBrushProperty, "MenuFlyoutPresenterBorderBrush");
        BindResource(glassBorder, ContinuousCornerBorder.BorderThicknessProperty, "MenuFlyoutPresenterBorderThemeThickness");
        BindResource(glassBorder, Decorator.PaddingProperty, "MenuFlyoutPresenterThemePadding");
        BindResource(glassBorder, Layoutable.MaxWidthProperty, "FlyoutThemeMaxWidth");
        BindResource(glassBorder, Layoutable.MinHeightProperty, "MenuFlyoutThemeMinHeight");
        glassBorder.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        BindResource(glassBorder, ContinuousCornerBorder.CornerRadiusProperty, "OverlayCornerRadius");
        glassBorder.SetValue(BackdropBlurBorder.BlurRadiusProperty, 20d, BindingPriority.Template);
        BindResource(glassBorder, BackdropBlurBorder.IsBackdropEnabledProperty, "MggBackdropEnabled");
        glassBorder.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

        var scrollViewer = new ScrollViewer();
        glassBorder.Child = scrollViewer;
        // The theme becomes null if the FluentMenuScrollViewer resource is missing or is not a
        // ControlTheme.
        scrollViewer.SetValue(StyledElement.ThemeProperty, FindStaticResource(item, "FluentMenuScrollViewer") as ControlTheme, BindingPriority.Template);

        var itemsPresenter = new ItemsPresenter();
        scrollViewer.Content = itemsPresenter;
        itemsPresenter.Name = "PART_ItemsPresenter";
        scope.Register("PART_ItemsPresenter", itemsPresenter);
        // The presenter uses the MenuItem's ItemsPanel to lay out the child items.
        itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
        BindResource(itemsPresenter, Layoutable.MarginProperty, "MenuFlyoutScrollerMargin");
        // Marks the child items as one shared size scope. Their grids then share the grouped
        // column widths set up by CreateColumn.
        itemsPresenter.SetValue(Grid.IsSharedSizeScopeProperty, true, BindingPriority.Template);

        return root;
    }

    /// <summary>
    /// Sets the width at Template priority. A null group name leaves SharedSizeGroup unset, which
    /// is how the header column stays out of all groups.
    /// </summary>
    private static ColumnDefinition CreateColumn(GridLength width, string? sharedSizeGroup)
    {
        var column = new ColumnDefinition();
        column.SetValue(ColumnDefinition.WidthProperty, width, BindingPriority.Template);

        if (sharedSizeGroup is not null)
            column.SetValue(DefinitionBase.SharedSizeGroupProperty, sharedSizeGroup, BindingPriority.Template);

        return column;
    }

    /// <summary>
    /// Looks up the key once, starting from the MenuItem, and returns null when it is not found. A
    /// later change to the resource does not update the value.
    /// </summary>
    private static object? FindStaticResource(MenuItem item, string key)
        => item.TryFindResource(key, out var value) ? value : null;

    /// <summary>
    /// Binds the property to an observable resource lookup that starts at the target itself. The
    /// value can change when the resource changes, for example when the theme switches, and it
    /// depends on where the target sits in the tree.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key), BindingPriority.Template);
}
