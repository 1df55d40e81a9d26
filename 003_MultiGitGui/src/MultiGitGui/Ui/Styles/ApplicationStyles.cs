using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;

namespace MultiGitGui.Ui.Styles
{
    public partial class ApplicationStyles
    {
        private partial class TemplateBuilders
        {
            /// <summary>
            /// Builds the context flyout shown on scroll bars: jump to the clicked position,
            /// to either end, by page and by line.
            /// </summary>
            public static object BuildScrollBarContextFlyout(IServiceProvider serviceProvider)
            {
                var flyout = new MenuFlyout();

                // The order of these calls is the order of the menu, and separators split it into
                // groups.
                flyout.Items.Add(CreateScrollBarMenuItem("StringScrollBarScrollHere", "ScrollHere"));
                flyout.Items.Add(new Separator());
                flyout.Items.Add(CreateScrollBarMenuItem("StringScrollBarTop", "ScrollToHome"));
                flyout.Items.Add(CreateScrollBarMenuItem("StringScrollBarBottom", "ScrollToEnd"));
                flyout.Items.Add(new Separator());
                flyout.Items.Add(CreateScrollBarMenuItem("StringScrollBarPageUp", "PageUp"));
                flyout.Items.Add(CreateScrollBarMenuItem("StringScrollBarPageDown", "PageDown"));
                flyout.Items.Add(new Separator());
                flyout.Items.Add(CreateScrollBarMenuItem("StringScrollBarScrollUp", "LineUp"));
                flyout.Items.Add(CreateScrollBarMenuItem("StringScrollBarScrollDown", "LineDown"));

                return flyout;
            }

            /// <summary>
            /// A menu item whose header follows the given text resource and whose command
            /// is the named member of the scroll bar the flyout belongs to.
            /// </summary>
            private static MenuItem CreateScrollBarMenuItem(string headerResourceKey, string commandName)
            {
                var item = new MenuItem();
                // Bound through an observable rather than read once, so the header follows later
                // changes to the resource, such as switching the language.
                item.Bind(MenuItem.HeaderProperty, item.GetResourceObservable(headerResourceKey));
                // Resolved by name at run time through reflection, so commandName must match a
                // member on the scroll bar; a misspelt name raises no compile error and the item
                // simply does nothing. The scroll bar is found as an ancestor of the item, so the
                // flyout must be attached to a scroll bar.
                item.Bind(MenuItem.CommandProperty, new ReflectionBinding(commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ScrollBar)
                    }
                });
                return item;
            }
        }
    }
}
