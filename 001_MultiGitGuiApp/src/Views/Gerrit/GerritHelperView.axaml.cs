using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using MultiGitGui.App.ViewModels.Gerrit;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Views.Gerrit;

public partial class GerritHelperView : UserControl
{
    private partial class GerritHelperBuilders
    {
        /// <summary>
        /// The "*,Auto" columns give the title all the width the delete button leaves over, so long
        /// names trim with an ellipsis instead of pushing the button out of the row.
        /// </summary>
        public static object BuildRootGrid(IServiceProvider serviceProvider)
        {
            var view = GetRootView(serviceProvider);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            grid.Classes.Add("inlineRow");

            var title = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            grid.Children.Add(title);
            title.Bind(TextBlock.TextProperty, CreateBinding("DisplayName", serviceProvider));
            title.Bind(ToolTip.TipProperty, CreateBinding("QueryTooltip", serviceProvider));

            var deleteButton = new Button();
            grid.Children.Add(deleteButton);
            Grid.SetColumn(deleteButton, 1);
            deleteButton.Bind(ContentControl.ContentProperty, (BindingBase)new TrExtension("Delete").ProvideValue(serviceProvider));
            deleteButton.Bind(Visual.IsVisibleProperty, CreateBinding("ShowDelete", serviceProvider));
            // Inside the template the DataContext is the row item. $parent[UserControl] climbs to
            // the view, and the path reaches the view model's command through its DataContext.
            deleteButton.Bind(Button.CommandProperty,
                CreateBinding("$parent[UserControl].DataContext.DeleteSavedQueryCommand", serviceProvider));
            // A path-less reflection binding resolves to the DataContext itself, so the command
            // receives the saved-query row item rather than one of its properties.
            deleteButton.Bind(Button.CommandParameterProperty, new ReflectionBindingExtension().ProvideValue(serviceProvider));
            // The final false means these handlers do not run for events already marked handled.
            // The view's handlers run alongside the bound command rather than replacing it.
            deleteButton.AddHandler(Button.ClickEvent,
                new EventHandler<RoutedEventArgs>(view.OnDeleteSavedQueryClick),
                RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            deleteButton.AddHandler(InputElement.PointerPressedEvent,
                new EventHandler<PointerPressedEventArgs>(view.OnDeleteSavedQueryPointerPressed),
                RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            deleteButton.Padding = new Thickness(6, 0, 6, 0);
            deleteButton.Margin = new Thickness(8, 0, 0, 0);
            deleteButton.MinWidth = 0;

            return grid;
        }

        /// <summary>
        /// Same title setup as the first cell of BuildRootGrid, without the delete button, for
        /// templates that only show the name.
        /// </summary>
        public static object BuildTitleTextBlock(IServiceProvider serviceProvider)
        {
            var title = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, CreateBinding("DisplayName", serviceProvider));
            title.Bind(ToolTip.TipProperty, CreateBinding("QueryTooltip", serviceProvider));
            return title;
        }

        public static object BuildBatchCheckBox(IServiceProvider serviceProvider)
        {
            var checkBox = new CheckBox();
            // Two-way by default for IsChecked, so ticking the box writes IsSelectedForBatch back
            // onto the row item.
            checkBox.Bind(CheckBox.IsCheckedProperty, CreateBinding("IsSelectedForBatch", serviceProvider));
            checkBox.HorizontalAlignment = HorizontalAlignment.Center;
            checkBox.VerticalAlignment = VerticalAlignment.Center;
            return checkBox;
        }

        public static object BuildActionButtons(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            panel.Classes.Add("inlineRow");
            panel.Spacing = 4;

            var openButton = new Button();
            panel.Children.Add(openButton);
            // The result of ProvideValue is cast and bound like any other binding, so the label
            // follows whatever the extension yields for that key.
            openButton.Bind(ContentControl.ContentProperty, (BindingBase)new TrExtension("GerritOpenInBrowserShort").ProvideValue(serviceProvider));
            openButton.Bind(Button.CommandProperty,
                CreateBinding("$parent[UserControl].DataContext.OpenInBrowserCommand", serviceProvider));
            openButton.Bind(Button.CommandParameterProperty, new ReflectionBindingExtension().ProvideValue(serviceProvider));
            openButton.Classes.Add("link");
            openButton.FontSize = 11;
            openButton.Padding = new Thickness(4, 2, 4, 2);

            var cherryPickButton = new Button();
            panel.Children.Add(cherryPickButton);
            cherryPickButton.Bind(ContentControl.ContentProperty, (BindingBase)new TrExtension("GerritCherryPick").ProvideValue(serviceProvider));
            cherryPickButton.Bind(Button.CommandProperty,
                CreateBinding("$parent[UserControl].DataContext.CherryPickCommand", serviceProvider));
            cherryPickButton.Bind(Button.CommandParameterProperty, new ReflectionBindingExtension().ProvideValue(serviceProvider));
            // The tooltip is bound to the same flag through a converter, so the text can differ
            // between the enabled and disabled states.
            cherryPickButton.Bind(InputElement.IsEnabledProperty, CreateBinding("CanCherryPick", serviceProvider));
            cherryPickButton.Bind(ToolTip.TipProperty,
                CreateBinding("CanCherryPick", serviceProvider, GerritCherryPickTipConverter.Instance));
            // Disabled controls normally suppress tooltips. Without this the tip would never
            // appear in the case where CanCherryPick is false.
            ToolTip.SetShowOnDisabled(cherryPickButton, true);
            cherryPickButton.Classes.Add("link");
            cherryPickButton.FontSize = 11;
            cherryPickButton.Padding = new Thickness(4, 2, 4, 2);

            return panel;
        }

        public static object BuildVotesPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 8)
            };

            var label = new TextBlock();
            panel.Children.Add(label);
            label.Bind(TextBlock.TextProperty, CreateBinding("Label", serviceProvider));
            label.FontWeight = FontWeight.SemiBold;
            label.Margin = new Thickness(0, 0, 0, 2);

            var votes = new ItemsControl();
            panel.Children.Add(votes);
            votes.Bind(ItemsControl.ItemsSourceProperty, CreateBinding("Votes", serviceProvider));
            // Makes the ItemsControl a shared-size scope, so Grid columns with a matching
            // SharedSizeGroup inside the vote rows line up across all rows of this label only.
            Grid.SetIsSharedSizeScope(votes, true);
            // The template matches items of type GerritLabelVote and ignores the item argument.
            // Each row binds to the vote through its DataContext.
            votes.ItemTemplate = new FuncDataTemplate<MultiGitGui.Core.Gerrit.GerritLabelVote>(
                (_, _) => (Control)BuildVoteRow(serviceProvider));

            return panel;
        }

        /// <summary>
        /// Optional converter: passing null leaves the binding unconverted, as every caller except
        /// the cherry-pick tooltip does.
        /// </summary>
        private static ReflectionBinding CreateBinding(string path, IServiceProvider serviceProvider, IValueConverter converter = null)
        {
            var extension = new ReflectionBindingExtension(path);
            if (converter != null)
            {
                extension.Converter = converter;
            }
            return extension.ProvideValue(serviceProvider);
        }

        private static GerritHelperView GetRootView(IServiceProvider serviceProvider)
        {
            // Both steps use null-conditional access, so a missing provider, a missing root
            // provider, or a root of another type yields null rather than throwing here.
            var provider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
            return provider?.RootObject as GerritHelperView;
        }
    }
}
