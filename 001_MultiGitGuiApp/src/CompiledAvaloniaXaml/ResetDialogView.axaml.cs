/*
 * Builds the reset dialog as a Grid with a title row, a scrollable body and a button footer,
 * returning the root as an object. The body holds a revision text box, an error line, five radio
 * buttons for the reset mode, a warning panel and a list of affected repositories. Each part is
 * bound to the DataContext by property name through reflection bindings. The local helpers
 * Translate and BindTo share one context: each sets ProvideTargetProperty, asks a markup extension
 * for its value, then clears it. Every control is opened with BeginInit, attached to its parent,
 * pushed as the current parent, and then popped and closed with EndInit in reverse order.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MultiGitGui.App.Converters;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml
{
    public partial class AddWorktreeView
    {
        private partial class MergeDialogClosure
        {
            public static object Build_20(IServiceProvider serviceProvider)
            {
                // All later steps, including the local helpers below, use this one context, so its
                // parent stack and target property are shared state.
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new Grid();
                object rootObject = context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)rootObject).BeginInit();
                var root = (Grid)rootObject;
                // This push is matched by the last PopParent before EndInit, so the parent stack
                // is empty again when the method returns.
                context.PushParent(root);
                root.Classes.Add("dialogPanel");
                root.Classes.Add("small");
                // Rows are Auto, Star and Auto, so the title and footer take their natural height
                // and the body gets all remaining space. Capacity 3 matches the three rows added.
                var rowDefinitions = new RowDefinitions();
                rowDefinitions.Capacity = 3;
                rowDefinitions.Add(new RowDefinition(new GridLength(0, GridUnitType.Auto)));
                rowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
                rowDefinitions.Add(new RowDefinition(new GridLength(0, GridUnitType.Auto)));
                root.RowDefinitions = rowDefinitions;

                var titleBorder = new Border();
                titleBorder.BeginInit();
                // The child is attached to its parent before its properties are set and before
                // EndInit is called. Every control built below follows this same order.
                root.Children.Add(titleBorder);
                context.PushParent(titleBorder);
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");
                var title = new TextBlock();
                title.BeginInit();
                titleBorder.Child = title;
                context.PushParent(title);
                // The localized title goes through SetBindingOrValue, so it is applied whether the
                // Tr extension yields a binding or a plain value.
                XamlDynamicSetters.SetBindingOrValue(title, Translate("ResetTitle", TextBlock.TextProperty));
                title.Classes.Add("heading");
                context.PopParent();
                title.EndInit();
                context.PopParent();
                titleBorder.EndInit();

                var scrollViewer = new ScrollViewer();
                scrollViewer.BeginInit();
                root.Children.Add(scrollViewer);
                context.PushParent(scrollViewer);
                // The ScrollViewer fills the Star row, so a long body scrolls instead of pushing
                // the footer out of view.
                Grid.SetRow(scrollViewer, 1);
                var body = new StackPanel();
                body.BeginInit();
                scrollViewer.Content = body;
                context.PushParent(body);
                body.Classes.Add("dialogBody");

                var targetLabel = new TextBlock();
                targetLabel.BeginInit();
                body.Children.Add(targetLabel);
                context.PushParent(targetLabel);
                XamlDynamicSetters.SetBindingOrValue(targetLabel, Translate("ResetTarget", TextBlock.TextProperty));
                targetLabel.Classes.Add("fieldLabel");
                // A local Margin takes priority over any margin the fieldLabel class sets in a
                // style, so this first label has no outer spacing.
                targetLabel.Margin = new Thickness(0, 0, 0, 0);
                context.PopParent();
                targetLabel.EndInit();

                var revisionBox = new TextBox();
                revisionBox.BeginInit();
                body.Children.Add(revisionBox);
                context.PushParent(revisionBox);
                // TextBox.Text binds two-way by default, so whatever the user types is written
                // back to Revision.
                BindTo(revisionBox, TextBox.TextProperty, new ReflectionBindingExtension("Revision"));
                revisionBox.Classes.Add("monoEditor");
                // With AcceptsReturn false, Enter does not add a line break. The key can reach the
                // default Run button instead.
                revisionBox.AcceptsReturn = false;
                context.PopParent();
                revisionBox.EndInit();

                var errorText = new TextBlock();
                errorText.BeginInit();
                body.Children.Add(errorText);
                context.PushParent(errorText);
                BindTo(errorText, TextBlock.TextProperty, new ReflectionBindingExtension("Error"));
                errorText.Classes.Add("failure");
                errorText.TextWrapping = TextWrapping.Wrap;
                // Error is bound twice: once as the text, and once through IsNotEmptyString for
                // visibility. An empty message therefore takes no space in the layout.
                BindTo(errorText, Visual.IsVisibleProperty, new ReflectionBindingExtension("Error") { Converter = AppConverters.IsNotEmptyString });
                context.PopParent();
                errorText.EndInit();

                var modeLabel = new TextBlock();
                modeLabel.BeginInit();
                body.Children.Add(modeLabel);
                context.PushParent(modeLabel);
                XamlDynamicSetters.SetBindingOrValue(modeLabel, Translate("ResetMode", TextBlock.TextProperty));
                modeLabel.Classes.Add("fieldLabel");
                context.PopParent();
                modeLabel.EndInit();

                // The five calls share the group ResetMode, so checking one unchecks the others.
                // For example, choosing Hard sets Hard true and sets the previously checked
                // option, such as Mixed, false.
                AddResetModeOption(body, "ResetSoft", "Soft");
                AddResetModeOption(body, "ResetMixed", "Mixed");
                AddResetModeOption(body, "ResetKeep", "Keep");
                AddResetModeOption(body, "ResetMerge", "Merge");
                AddResetModeOption(body, "ResetHard", "Hard");

                var hardWarning = new ContinuousCornerBorder();
                hardWarning.BeginInit();
                body.Children.Add(hardWarning);
                context.PushParent(hardWarning);
                hardWarning.Classes.Add("dialogWarning");
                // The warning text is fixed. Only its visibility follows the ShowHardWarning
                // property.
                BindTo(hardWarning, Visual.IsVisibleProperty, new ReflectionBindingExtension("ShowHardWarning"));
                var hardWarningText = new TextBlock();
                hardWarningText.BeginInit();
                hardWarning.Child = hardWarningText;
                context.PushParent(hardWarningText);
                XamlDynamicSetters.SetBindingOrValue(hardWarningText, Translate("ResetHardWarning", TextBlock.TextProperty));
                hardWarningText.TextWrapping = TextWrapping.Wrap;
                context.PopParent();
                hardWarningText.EndInit();
                context.PopParent();
                hardWarning.EndInit();

                var affectedLabel = new TextBlock();
                affectedLabel.BeginInit();
                body.Children.Add(affectedLabel);
                context.PushParent(affectedLabel);
                XamlDynamicSetters.SetBindingOrValue(affectedLabel, Translate("ConfirmAffected", TextBlock.TextProperty));
                affectedLabel.Classes.Add("fieldLabel");
                context.PopParent();
                affectedLabel.EndInit();

                var affectedList = new ListBox();
                affectedList.BeginInit();
                body.Children.Add(affectedList);
                context.PushParent(affectedList);
                affectedList.Classes.Add("dense");
                BindTo(affectedList, ItemsControl.ItemsSourceProperty, new ReflectionBindingExtension("AffectedRepositories"));
                // The list's height is capped at 180. A long repository list scrolls inside the
                // list, and the outer ScrollViewer is only needed for the rest of the body.
                affectedList.MaxHeight = 180;
                // The brush value is ARGB with a zero alpha byte, so the list draws no background
                // of its own and the panel behind it shows through.
                affectedList.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
                context.PopParent();
                affectedList.EndInit();

                // These pops close the body and then the scroll viewer, in reverse order of their
                // pushes.
                context.PopParent();
                body.EndInit();
                context.PopParent();
                scrollViewer.EndInit();

                var footer = new Border();
                footer.BeginInit();
                root.Children.Add(footer);
                context.PushParent(footer);
                Grid.SetRow(footer, 2);
                footer.Classes.Add("dialogFooter");
                var buttons = new StackPanel();
                buttons.BeginInit();
                footer.Child = buttons;
                context.PushParent(buttons);
                buttons.Orientation = Orientation.Horizontal;
                buttons.Spacing = 8;
                buttons.HorizontalAlignment = HorizontalAlignment.Right;

                var cancelButton = new Button();
                cancelButton.BeginInit();
                buttons.Children.Add(cancelButton);
                context.PushParent(cancelButton);
                XamlDynamicSetters.SetBindingOrValue(cancelButton, Translate("Cancel", ContentControl.ContentProperty));
                BindTo(cancelButton, Button.CommandProperty, new ReflectionBindingExtension("CancelCommand"));
                // IsCancel lets the Escape key invoke CancelCommand, just like clicking this
                // button.
                cancelButton.IsCancel = true;
                context.PopParent();
                cancelButton.EndInit();

                var runButton = new Button();
                runButton.BeginInit();
                buttons.Children.Add(runButton);
                context.PushParent(runButton);
                XamlDynamicSetters.SetBindingOrValue(runButton, Translate("ResetRun", ContentControl.ContentProperty));
                BindTo(runButton, Button.CommandProperty, new ReflectionBindingExtension("AcceptCommand"));
                // IsDefault lets the Enter key invoke AcceptCommand, so Enter in the revision box
                // runs the reset.
                runButton.IsDefault = true;
                runButton.Classes.Add("primary");
                context.PopParent();
                runButton.EndInit();

                context.PopParent();
                buttons.EndInit();
                context.PopParent();
                footer.EndInit();
                // This pop matches the push of the root, leaving the context's parent stack as it
                // was before the build.
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)rootObject).EndInit();
                return rootObject;

                // Wraps a TrExtension for the given key. The target property is set before
                // ProvideValue so the extension knows which property it serves, and is cleared
                // afterwards so it does not carry over into the next request on the shared
                // context.
                object Translate(string key, AvaloniaProperty targetProperty)
                {
                    var extension = new TrExtension(key);
                    context.ProvideTargetProperty = targetProperty;
                    object value = extension.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    return value;
                }

                // Resolves the reflection binding against the shared context with the target
                // property set, then clears the property. It then attaches the binding with Bind,
                // so the target follows the named DataContext property.
                void BindTo(AvaloniaObject target, AvaloniaProperty property, ReflectionBindingExtension extension)
                {
                    context.ProvideTargetProperty = property;
                    BindingBase binding = extension.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    target.Bind(property, binding);
                }

                // Adds one radio button to the given panel, with its label taken from the key and
                // its IsChecked bound to the property named by path. IsChecked binds two-way by
                // default, so the view model's flag follows the user's choice.
                void AddResetModeOption(StackPanel parent, string key, string path)
                {
                    var option = new RadioButton();
                    option.BeginInit();
                    parent.Children.Add(option);
                    // The option is pushed while its label and binding are resolved, so the
                    // context's current parent is the option itself during those calls.
                    context.PushParent(option);
                    option.GroupName = "ResetMode";
                    XamlDynamicSetters.SetBindingOrValue(option, Translate(key, ContentControl.ContentProperty));
                    BindTo(option, ToggleButton.IsCheckedProperty, new ReflectionBindingExtension(path));
                    context.PopParent();
                    option.EndInit();
                }
            }
        }
    }
}
