#pragma warning disable 1591

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class bh
    {
        public static unsafe void ls(System.IServiceProvider serviceProvider, Styles styles)
        {
            var context = new XamlIlContext.Context<Styles>(serviceProvider, new object[] { bm.Singleton }, "avares://MultiGitGui.Ui/Styles/Theme.DataGrid.axaml");
            context.RootObject = styles;
            context.IntermediateRoot = styles;
            context.PushParent(styles);

            var resources = new ResourceDictionary();
            context.PushParent(resources);
            delegate*<System.IServiceProvider, object> columnHeaderBuilder = &XamlClosure_3.Build_1;
            delegate*<System.IServiceProvider, object> cellTextBlockBuilder = &XamlClosure_3.Build_3;
            resources.AddDeferred("MggDataGridColumnHeader", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)columnHeaderBuilder, context));
            resources.AddDeferred("DataGridCellTextBlockTheme", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)cellTextBlockBuilder, context));
            context.PopParent();
            styles.Resources = resources;

            Style style = PushStyle(context, Selectors.OfType(null, typeof(DataGrid)));
            style.Setters.Add(new Setter { Property = TemplatedControl.BackgroundProperty, Value = new ImmutableSolidColorBrush(0x00FFFFFFu) });
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggForegroundBrush");
            style.Setters.Add(new Setter { Property = DataGrid.CanUserResizeColumnsProperty, Value = true });
            var columnHeaderThemeSetter = new Setter { Property = DataGrid.ColumnHeaderThemeProperty };
            context.PushParent(columnHeaderThemeSetter);
            context.ProvideTargetProperty = XamlIlHelpers.kp();
            columnHeaderThemeSetter.Value = new StaticResourceExtension("MggDataGridColumnHeader").ProvideValue(context);
            context.ProvideTargetProperty = null;
            context.PopParent();
            style.Setters.Add(columnHeaderThemeSetter);
            style.Setters.Add(new Setter { Property = DataGrid.HorizontalScrollBarVisibilityProperty, Value = ScrollBarVisibility.Auto });
            AddDynamicResourceSetter(context, style, TemplatedControl.FontSizeProperty, "MggContentFontSize");
            AddDynamicResourceSetter(context, style, DataGrid.RowHeightProperty, "MggDataGridRowHeight");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridRowSelector());
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggForegroundBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridRowSelector(":pointerover"));
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggForegroundBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridRowSelector(":selected"));
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggForegroundBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridRowSelector("overviewCommit"));
            AddDynamicResourceSetter(context, style, TemplatedControl.BackgroundProperty, "MggChildRowBackgroundBrush");
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggMutedBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridRowSelector("overviewCommit", ":pointerover"));
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggForegroundBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridRowSelector("overviewCommit", ":selected"));
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggForegroundBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridRowSelector("overviewMessage"));
            AddDynamicResourceSetter(context, style, TemplatedControl.BackgroundProperty, "MggChildRowBackgroundBrush");
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggMutedBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridRowSelector("rebaseCurrent"));
            AddDynamicResourceSetter(context, style, TemplatedControl.BackgroundProperty, "MggAccentSubtleBrush");
            PopStyle(context, styles, style);

            var rebaseCurrentTextStyle = new Style
            {
                Selector = Selectors.OfType(Selectors.Descendant(DataGridCellSelector(DataGridRowSelector("rebaseCurrent"))), typeof(TextBlock))
            };
            rebaseCurrentTextStyle.Setters.Add(new Setter { Property = TextBlock.FontWeightProperty, Value = FontWeight.SemiBold });
            styles.Add(rebaseCurrentTextStyle);

            style = PushStyle(context, DataGridRowSelector("rebaseDone"));
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggMutedBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridCellSelector(DataGridRowSelector("rebaseDone")));
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggMutedBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridRowSelector("rebaseDone", ":pointerover"));
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggForegroundBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridCellSelector(DataGridRowSelector("rebaseDone", ":pointerover")));
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggForegroundBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridRowSelector("rebaseDone", ":selected"));
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggForegroundBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, DataGridCellSelector(DataGridRowSelector("rebaseDone", ":selected")));
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggForegroundBrush");
            PopStyle(context, styles, style);

            var expanderStyle = new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(TextBlock)), "overviewExpander")
            };
            expanderStyle.Setters.Add(new Setter { Property = TextBlock.FontSizeProperty, Value = 10.0 });
            expanderStyle.Setters.Add(new Setter { Property = Layoutable.HorizontalAlignmentProperty, Value = HorizontalAlignment.Center });
            expanderStyle.Setters.Add(new Setter { Property = Layoutable.VerticalAlignmentProperty, Value = VerticalAlignment.Center });
            styles.Add(expanderStyle);

            style = PushStyle(context, Selectors.OfType(null, typeof(DataGridCell)));
            AddDynamicResourceSetter(context, style, TemplatedControl.PaddingProperty, "MggDataGridCellPadding");
            style.Setters.Add(new Setter { Property = Layoutable.MinHeightProperty, Value = 0.0 });
            style.Setters.Add(new Setter { Property = ContentControl.HorizontalContentAlignmentProperty, Value = HorizontalAlignment.Stretch });
            style.Setters.Add(new Setter { Property = ContentControl.VerticalContentAlignmentProperty, Value = VerticalAlignment.Center });
            var toolTipSetter = new Setter { Property = ToolTip.TipProperty };
            context.PushParent(toolTipSetter);
            var toolTipBinding = new ReflectionBindingExtension("Content.(ToolTip.Tip)");
            context.PushParent(toolTipBinding);
            context.ProvideTargetProperty = XamlIlHelpers.ks();
            toolTipBinding.RelativeSource = new RelativeSourceExtension(RelativeSourceMode.Self).ProvideValue(context);
            context.ProvideTargetProperty = null;
            context.PopParent();
            context.ProvideTargetProperty = XamlIlHelpers.kp();
            toolTipSetter.Value = toolTipBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            context.PopParent();
            style.Setters.Add(toolTipSetter);
            AddDynamicResourceSetter(context, style, TemplatedControl.FontSizeProperty, "MggContentFontSize");
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggForegroundBrush");
            PopStyle(context, styles, style);

            style = PushStyle(context, Selectors.OfType(null, typeof(DataGridColumnHeader)));
            AddDynamicResourceSetter(context, style, TemplatedControl.PaddingProperty, "MggDataGridHeaderPadding");
            AddDynamicResourceSetter(context, style, Layoutable.MinHeightProperty, "MggDataGridRowHeight");
            AddDynamicResourceSetter(context, style, TemplatedControl.FontSizeProperty, "MggContentFontSize");
            AddDynamicResourceSetter(context, style, TemplatedControl.ForegroundProperty, "MggMutedBrush");
            PopStyle(context, styles, style);

            var headerTextStyle = new Style
            {
                Selector = Selectors.OfType(Selectors.Descendant(Selectors.OfType(null, typeof(DataGridColumnHeader))), typeof(TextBlock))
            };
            headerTextStyle.Setters.Add(new Setter { Property = TextBlock.TextTrimmingProperty, Value = TextTrimming.CharacterEllipsis });
            styles.Add(headerTextStyle);

            context.PopParent();
            if (styles is StyledElement styledElement)
            {
                NameScope.SetNameScope(styledElement, context.AvaloniaNameScope);
            }
            context.AvaloniaNameScope.Complete();
        }

        private static Selector DataGridRowSelector(params string[] classes)
        {
            Selector selector = Selectors.OfType(null, typeof(DataGridRow));
            foreach (string name in classes)
            {
                selector = Selectors.Class(selector, name);
            }
            return selector;
        }

        private static Selector DataGridCellSelector(Selector rowSelector)
        {
            return Selectors.OfType(Selectors.Descendant(rowSelector), typeof(DataGridCell));
        }

        private static Style PushStyle(XamlIlContext.Context<Styles> context, Selector selector)
        {
            var style = new Style();
            context.PushParent(style);
            style.Selector = selector;
            return style;
        }

        private static void PopStyle(XamlIlContext.Context<Styles> context, Styles styles, Style style)
        {
            context.PopParent();
            styles.Add(style);
        }

        private static void AddDynamicResourceSetter(XamlIlContext.Context<Styles> context, Style style, AvaloniaProperty property, string resourceKey)
        {
            var setter = new Setter();
            context.PushParent(setter);
            setter.Property = property;
            context.ProvideTargetProperty = XamlIlHelpers.kp();
            setter.Value = new DynamicResourceExtension(resourceKey).ProvideValue(context);
            context.ProvideTargetProperty = null;
            context.PopParent();
            style.Setters.Add(setter);
        }
    }
}
#pragma warning restore 1591
