/*
 * Builds a context flyout of scroll commands for a horizontal scroll bar, grouped by separators
 * into jump, page and line moves. Each entry takes its text from a dynamic resource key and binds
 * its command by reflection to a method on the nearest ScrollBar ancestor.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace CompiledAvaloniaXaml
{
    public partial class bh
    {
        private partial class XamlClosure_2
        {
            /// <summary>
            /// Creates a fresh flyout with new items on every call, so flyouts never share item
            /// instances.
            /// </summary>
            public static object Build_212(IServiceProvider prov)
            {
                var flyout = new MenuFlyout();
                flyout.Items.Add(CreateScrollMenuItem(prov, "StringScrollBarScrollHere", "ScrollHere"));
                flyout.Items.Add(new Separator());
                flyout.Items.Add(CreateScrollMenuItem(prov, "StringScrollBarLeftEdge", "ScrollToHome"));
                flyout.Items.Add(CreateScrollMenuItem(prov, "StringScrollBarRightEdge", "ScrollToEnd"));
                flyout.Items.Add(new Separator());
                flyout.Items.Add(CreateScrollMenuItem(prov, "StringScrollBarPageLeft", "PageLeft"));
                flyout.Items.Add(CreateScrollMenuItem(prov, "StringScrollBarPageRight", "PageRight"));
                flyout.Items.Add(new Separator());
                flyout.Items.Add(CreateScrollMenuItem(prov, "StringScrollBarScrollLeft", "LineLeft"));
                flyout.Items.Add(CreateScrollMenuItem(prov, "StringScrollBarScrollRight", "LineRight"));
                return flyout;
            }

            private static MenuItem CreateScrollMenuItem(IServiceProvider prov, string headerKey, string command)
            {
                var item = new MenuItem();
                item.Bind(HeaderedSelectingItemsControl.HeaderProperty,
                    new DynamicResourceExtension(headerKey).ProvideValue(prov));
                // The path is built by concatenation, e.g. "PageLeft" gives
                // "$parent[ScrollBar].PageLeft", so the command only resolves when the item has a
                // ScrollBar ancestor.
                item.Bind(MenuItem.CommandProperty,
                    new ReflectionBindingExtension("$parent[ScrollBar]." + command).ProvideValue(prov));
                return item;
            }
        }
    }
}
