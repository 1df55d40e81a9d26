/*
 * Builds the reviewer-picking dialog as a control tree in code and returns its root grid. The
 * dialog has a title, a body and a footer. The body holds a search box, error and empty-state
 * lines, a strip of recent reviewers and a scrolling list of selected reviewers. Three local
 * helpers feed each control either a localized string through TrExtension or a reflection binding,
 * and they share one XamlIlContext. Every control is pushed onto that context's parent stack while
 * it is set up and popped afterwards, so the pushes and pops must stay paired and nested exactly
 * as the tree is.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml {
    public partial class AddWorktreeView {
        private partial class DialogBuildClosure2 {
            /// <summary>
            /// Marked unsafe only because the item templates take the address of static builder
            /// methods as function pointers. The returned object is the root Grid, with every child
            /// already attached and bound.
            /// </summary>
            public static unsafe object BuildReviewerDialog(IServiceProvider param)
            {
                XamlIlContext.Context<ResourceDictionary> ctx = CreateContext(param);

                // A markup extension may return either a binding or a plain value. A binding must
                // be attached with Bind so it keeps updating, while any other value is assigned
                // once with SetValue.
                void SetDynamic(AvaloniaObject target, AvaloniaProperty property, object value)
                {
                    if (value is BindingBase binding)
                        target.Bind(property, binding);
                    else
                        target.SetValue(property, value);
                }

                // ProvideTargetProperty is set only for the duration of ProvideValue, so the
                // extension can see which property it feeds. It is then cleared so the next
                // extension call does not inherit a stale target.
                void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
                {
                    ctx.ProvideTargetProperty = property;
                    object value = new TrExtension(key).ProvideValue(ctx);
                    ctx.ProvideTargetProperty = null;
                    SetDynamic(target, property, value);
                }

                // Uses the same set-and-clear pattern as Localize, but always binds, because a
                // ReflectionBindingExtension yields a ReflectionBinding resolved against the
                // DataContext by property name at runtime.
                void BindTo(AvaloniaObject target, AvaloniaProperty property, ReflectionBindingExtension extension)
                {
                    ctx.ProvideTargetProperty = property;
                    ReflectionBinding binding = extension.ProvideValue(ctx);
                    ctx.ProvideTargetProperty = null;
                    target.Bind(property, binding);
                }

                Grid root = new Grid();
                // The root is registered as the intermediate root and pushed first, so it is the
                // bottom of the parent stack; its matching pop is the last one before the return.
                ctx.IntermediateRoot = root;
                ctx.PushParent(root);
                root.Classes.Add("dialogPanel");
                root.Classes.Add("medium");
                // Height, MinHeight and MaxHeight are all 480, so the dialog cannot grow or shrink
                // vertically. The body's star row receives 480 minus the heights of the auto-sized
                // title and footer.
                root.Height = 480.0;
                root.MinHeight = 480.0;
                root.MaxHeight = 480.0;
                root.ClipToBounds = false;
                root.RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(1, GridUnitType.Star)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto))
                };

                // Title
                Border titleBorder = new Border();
                root.Children.Add(titleBorder);
                ctx.PushParent(titleBorder);
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");
                TextBlock titleText = new TextBlock();
                titleBorder.Child = titleText;
                ctx.PushParent(titleText);
                Localize(titleText, TextBlock.TextProperty, "GerritBatchReviewer");
                titleText.Classes.Add("heading");
                titleText.TextTrimming = TextTrimming.CharacterEllipsis;
                // The title trims with an ellipsis, so the same localized key is also used as the
                // tooltip, letting a cut-off heading still be read in full.
                Localize(titleText, ToolTip.TipProperty, "GerritBatchReviewer");
                ctx.PopParent();
                ctx.PopParent();

                // Body
                Grid body = new Grid();
                root.Children.Add(body);
                ctx.PushParent(body);
                Grid.SetRow(body, 1);
                // There are four auto rows for the notice, search box, status line and recent
                // label. A fixed 64-pixel row holds the recent strip, and a star row gives the
                // selected list whatever height remains.
                body.RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(64, GridUnitType.Pixel)),
                    new RowDefinition(new GridLength(1, GridUnitType.Star))
                };
                body.Margin = new Thickness(14, 14, 14, 14);
                body.ClipToBounds = false;

                TextBlock notifyText = new TextBlock();
                body.Children.Add(notifyText);
                ctx.PushParent(notifyText);
                Grid.SetRow(notifyText, 0);
                Localize(notifyText, TextBlock.TextProperty, "GerritNotifyDefault");
                notifyText.Classes.Add("muted");
                notifyText.TextWrapping = TextWrapping.Wrap;
                notifyText.Margin = new Thickness(0, 0, 0, 8);
                ctx.PopParent();

                AutoCompleteBox searchBox = new AutoCompleteBox();
                body.Children.Add(searchBox);
                ctx.PushParent(searchBox);
                Grid.SetRow(searchBox, 1);
                BindTo(searchBox, AutoCompleteBox.ItemsSourceProperty, new ReflectionBindingExtension("SearchResults"));
                // TwoWay is needed so typed text reaches SearchText, and so the view model can
                // also clear or replace the text.
                BindTo(searchBox, AutoCompleteBox.TextProperty, new ReflectionBindingExtension("SearchText") { Mode = BindingMode.TwoWay });
                BindTo(searchBox, AutoCompleteBox.SelectedItemProperty, new ReflectionBindingExtension("SelectedSearchResult") { Mode = BindingMode.TwoWay });
                // With FilterMode None the box does no filtering of its own and shows
                // SearchResults exactly as supplied. With MinimumPrefixLength 2, typing "a" opens
                // nothing, while "ab" lets the drop-down populate.
                searchBox.FilterMode = AutoCompleteFilterMode.None;
                searchBox.MinimumPrefixLength = 2;
                // The drop-down state is bound two-way, so the view model can open or close the
                // list and also learn when the user dismisses it.
                BindTo(searchBox, AutoCompleteBox.IsDropDownOpenProperty, new ReflectionBindingExtension("IsSearchDropDownOpen") { Mode = BindingMode.TwoWay });
                Localize(searchBox, AutoCompleteBox.PlaceholderTextProperty, "GerritReviewerSearch");
                searchBox.MinHeight = 36;
                searchBox.MaxDropDownHeight = 200;
                searchBox.Margin = new Thickness(0, 0, 0, 8);
                DataTemplate searchItemTemplate = new DataTemplate();
                ctx.PushParent(searchItemTemplate);
                // The template is on the parent stack while the deferred factory is created, so
                // the factory captures this context. The item control is then built later, once
                // per displayed result, by calling Build_13 through its function pointer.
                searchItemTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_13, ctx);
                ctx.PopParent();
                searchBox.ItemTemplate = searchItemTemplate;
                ctx.PopParent();

                TextBlock errorText = new TextBlock();
                body.Children.Add(errorText);
                ctx.PushParent(errorText);
                Grid.SetRow(errorText, 2);
                // The error line and the empty-state line below both occupy row 2, and each
                // controls its own visibility.
                BindTo(errorText, TextBlock.TextProperty, new ReflectionBindingExtension("ErrorMessage"));
                // A dynamic resource lookup returns a binding that re-resolves MggRemovedBrush if
                // the resource changes. It is therefore bound rather than set once.
                ctx.ProvideTargetProperty = TextBlock.ForegroundProperty;
                BindingBase errorBrush = new DynamicResourceExtension("MggRemovedBrush").ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                errorText.Bind(TextBlock.ForegroundProperty, errorBrush);
                errorText.TextTrimming = TextTrimming.CharacterEllipsis;
                errorText.Margin = new Thickness(0, 0, 0, 8);
                BindTo(errorText, ToolTip.TipProperty, new ReflectionBindingExtension("ErrorMessage"));
                // With ObjectConverters.IsNotNull, a null ErrorMessage hides the line, and any
                // non-null message shows it, including an empty one.
                BindTo(errorText, Visual.IsVisibleProperty, new ReflectionBindingExtension("ErrorMessage") { Converter = ObjectConverters.IsNotNull });
                ctx.PopParent();

                TextBlock emptyText = new TextBlock();
                body.Children.Add(emptyText);
                ctx.PushParent(emptyText);
                Grid.SetRow(emptyText, 2);
                Localize(emptyText, TextBlock.TextProperty, "GerritReviewerSearchEmpty");
                emptyText.Classes.Add("muted");
                emptyText.TextTrimming = TextTrimming.CharacterEllipsis;
                emptyText.Margin = new Thickness(0, 0, 0, 8);
                // Visibility comes straight from the view model's ShowSearchEmptyState flag and
                // does not depend on ErrorMessage.
                BindTo(emptyText, Visual.IsVisibleProperty, new ReflectionBindingExtension("ShowSearchEmptyState"));
                ctx.PopParent();

                TextBlock recentLabel = new TextBlock();
                body.Children.Add(recentLabel);
                ctx.PushParent(recentLabel);
                Grid.SetRow(recentLabel, 3);
                Localize(recentLabel, TextBlock.TextProperty, "GerritReviewerRecent");
                recentLabel.Classes.Add("fieldLabel");
                recentLabel.Margin = new Thickness(0, 0, 0, 4);
                ctx.PopParent();

                Border recentBorder = new Border();
                body.Children.Add(recentBorder);
                ctx.PushParent(recentBorder);
                Grid.SetRow(recentBorder, 4);
                // The 64 height matches the body's fixed 64-pixel row. Because ClipToBounds is
                // true, recent entries that do not fit are cut off rather than spilling into the
                // selected list below.
                recentBorder.Height = 64;
                recentBorder.ClipToBounds = true;
                recentBorder.Margin = new Thickness(0, 0, 0, 8);
                ItemsControl recentList = new ItemsControl();
                recentBorder.Child = recentList;
                ctx.PushParent(recentList);
                BindTo(recentList, ItemsControl.ItemsSourceProperty, new ReflectionBindingExtension("RecentReviewers"));
                // The panel that lays out recent items is also produced lazily by the factory at
                // Build_14, while Build_15 supplies the per-item template.
                recentList.ItemsPanel = new ItemsPanelTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_14, ctx)
                };
                DataTemplate recentItemTemplate = new DataTemplate();
                ctx.PushParent(recentItemTemplate);
                recentItemTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_15, ctx);
                ctx.PopParent();
                recentList.ItemTemplate = recentItemTemplate;
                ctx.PopParent();
                ctx.PopParent();

                Grid selectedGrid = new Grid();
                body.Children.Add(selectedGrid);
                ctx.PushParent(selectedGrid);
                Grid.SetRow(selectedGrid, 5);
                selectedGrid.RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(1, GridUnitType.Star))
                };
                TextBlock selectedLabel = new TextBlock();
                selectedGrid.Children.Add(selectedLabel);
                ctx.PushParent(selectedLabel);
                // No row is set here, so the label takes the default row 0, the auto row above the
                // scroll viewer.
                Localize(selectedLabel, TextBlock.TextProperty, "GerritReviewerSelected");
                selectedLabel.Classes.Add("fieldLabel");
                ctx.PopParent();
                ScrollViewer selectedScroll = new ScrollViewer();
                selectedGrid.Children.Add(selectedScroll);
                ctx.PushParent(selectedScroll);
                Grid.SetRow(selectedScroll, 1);
                ItemsControl selectedList = new ItemsControl();
                selectedScroll.Content = selectedList;
                ctx.PushParent(selectedList);
                BindTo(selectedList, ItemsControl.ItemsSourceProperty, new ReflectionBindingExtension("SelectedReviewers"));
                // Marks the list as a shared-size scope, so grid columns inside its item templates
                // that name the same SharedSizeGroup are sized alike across every selected
                // reviewer.
                Grid.SetIsSharedSizeScope(selectedList, true);
                DataTemplate selectedItemTemplate = new DataTemplate();
                ctx.PushParent(selectedItemTemplate);
                selectedItemTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_16, ctx);
                ctx.PopParent();
                selectedList.ItemTemplate = selectedItemTemplate;
                // These four pops close, in order, the selected list, its scroll viewer, the
                // selected grid and the body grid, matching their pushes in reverse.
                ctx.PopParent();
                ctx.PopParent();
                ctx.PopParent();
                ctx.PopParent();

                // Footer
                Border footer = new Border();
                root.Children.Add(footer);
                ctx.PushParent(footer);
                Grid.SetRow(footer, 2);
                footer.Classes.Add("dialogFooter");
                StackPanel buttons = new StackPanel();
                footer.Child = buttons;
                ctx.PushParent(buttons);
                buttons.Orientation = Orientation.Horizontal;
                buttons.Spacing = 8;
                // The buttons are laid out horizontally, right-aligned and 8 pixels apart, with
                // Cancel first and Confirm last.
                buttons.HorizontalAlignment = HorizontalAlignment.Right;

                Button cancelButton = new Button();
                buttons.Children.Add(cancelButton);
                ctx.PushParent(cancelButton);
                Localize(cancelButton, ContentControl.ContentProperty, "Cancel");
                BindTo(cancelButton, Button.CommandProperty, new ReflectionBindingExtension("CancelDialogCommand"));
                // IsCancel lets the Escape key invoke this button, and so CancelDialogCommand,
                // without a click.
                cancelButton.IsCancel = true;
                ctx.PopParent();

                Button confirmButton = new Button();
                buttons.Children.Add(confirmButton);
                ctx.PushParent(confirmButton);
                Localize(confirmButton, ContentControl.ContentProperty, "Confirm");
                BindTo(confirmButton, Button.CommandProperty, new ReflectionBindingExtension("ConfirmCommand"));
                // IsDefault lets the Enter key invoke ConfirmCommand. The primary class is only a
                // style hook.
                confirmButton.IsDefault = true;
                confirmButton.Classes.Add("primary");
                ctx.PopParent();

                // These three pops close the button panel, the footer and finally the root,
                // leaving the parent stack as it was before the build started.
                ctx.PopParent();
                ctx.PopParent();
                ctx.PopParent();
                return root;
            }
        }
    }
}
