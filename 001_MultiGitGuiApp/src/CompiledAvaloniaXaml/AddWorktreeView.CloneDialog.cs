/*
 * Builds the clone dialog's control tree in code: a three-row grid with a translated title, a
 * scrollable body of input fields and a footer holding a URL count and the Cancel and Clone
 * buttons. Every data binding is a ReflectionBinding resolved by property name against whatever
 * DataContext the returned root receives, so that object must expose Urls, TargetDirectory,
 * Branch, Depth, the three check-box flags, CanAddToProject, Error, UrlCount and the Browse,
 * Cancel and Clone commands. Display text goes through the local Translate helper, which binds or
 * assigns depending on what the localization lookup returns.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MultiGitGui.App.Converters;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml
{
    public partial class AddWorktreeView
    {
        private partial class AddWorktreeViewClosure
        {
            /// <summary>
            /// Creates a fresh tree on each call and hands it back unattached, so the caller owns
            /// placing it and setting its DataContext.
            /// </summary>
            public static object BuildDialog(IServiceProvider serviceProvider)
            {
                // TrExtension may yield either a binding or a plain value; a binding is attached
                // with Bind so the property follows later changes, while any other result is
                // stored once with SetValue.
                void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
                {
                    object value = new TrExtension(key).ProvideValue(serviceProvider);
                    if (value is BindingBase binding)
                    {
                        target.Bind(property, binding);
                    }
                    else
                    {
                        target.SetValue(property, value);
                    }
                }

                Grid root = new Grid();
                root.Classes.Add("dialogPanel");
                root.Classes.Add("medium");
                // The title and footer rows size to their content and the star middle row takes
                // all remaining height, so only the body scrolls when the dialog is short.
                root.RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(1, GridUnitType.Star),
                    new RowDefinition(GridLength.Auto)
                };

                Border titleBorder = new Border();
                root.Children.Add(titleBorder);
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");
                TextBlock title = new TextBlock();
                titleBorder.Child = title;
                Translate(title, TextBlock.TextProperty, "CloneTitle");
                title.Classes.Add("heading");

                ScrollViewer scroll = new ScrollViewer();
                root.Children.Add(scroll);
                Grid.SetRow(scroll, 1);
                StackPanel body = new StackPanel();
                scroll.Content = body;
                body.Classes.Add("dialogBody");

                TextBlock urlsLabel = new TextBlock();
                body.Children.Add(urlsLabel);
                Translate(urlsLabel, TextBlock.TextProperty, "CloneUrls");
                urlsLabel.Classes.Add("fieldLabel");
                // A local margin outranks any margin the fieldLabel style class sets, so this
                // first label gets zero spacing while later labels keep the style's value.
                urlsLabel.Margin = new Thickness(0, 0, 0, 0);

                // Multiple URLs are entered one per line: AcceptsReturn allows new lines, NoWrap
                // keeps each URL on a single line, and MinHeight keeps several lines visible.
                TextBox urlsBox = new TextBox();
                body.Children.Add(urlsBox);
                urlsBox.Bind(TextBox.TextProperty, new ReflectionBinding("Urls"));
                urlsBox.Classes.Add("monoEditor");
                urlsBox.AcceptsReturn = true;
                urlsBox.MinHeight = 140;
                urlsBox.TextWrapping = TextWrapping.NoWrap;

                TextBlock targetLabel = new TextBlock();
                body.Children.Add(targetLabel);
                Translate(targetLabel, TextBlock.TextProperty, "CloneTargetDirectory");
                targetLabel.Classes.Add("fieldLabel");

                Grid targetRow = new Grid();
                body.Children.Add(targetRow);
                // The star column lets the path box stretch while the Auto column keeps the browse
                // button at its natural width.
                targetRow.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto)
                };

                TextBox targetBox = new TextBox();
                targetRow.Children.Add(targetBox);
                Grid.SetColumn(targetBox, 0);
                targetBox.Bind(TextBox.TextProperty, new ReflectionBinding("TargetDirectory"));

                Button browseButton = new Button();
                targetRow.Children.Add(browseButton);
                Grid.SetColumn(browseButton, 1);
                Translate(browseButton, ContentControl.ContentProperty, "Browse");
                browseButton.Bind(Button.CommandProperty, new ReflectionBinding("BrowseCommand"));
                // The left margin of 6 separates the button from the path box, since the grid adds
                // no spacing between columns.
                browseButton.Margin = new Thickness(6, 0, 0, 0);

                TextBlock branchLabel = new TextBlock();
                body.Children.Add(branchLabel);
                Translate(branchLabel, TextBlock.TextProperty, "CloneBranch");
                branchLabel.Classes.Add("fieldLabel");

                TextBox branchBox = new TextBox();
                body.Children.Add(branchBox);
                branchBox.Bind(TextBox.TextProperty, new ReflectionBinding("Branch"));

                TextBlock depthLabel = new TextBlock();
                body.Children.Add(depthLabel);
                Translate(depthLabel, TextBlock.TextProperty, "CloneDepth");
                depthLabel.Classes.Add("fieldLabel");

                // Depth is edited as free text; any conversion or validation of the entered value
                // happens on the bound object, not here.
                TextBox depthBox = new TextBox();
                body.Children.Add(depthBox);
                depthBox.Bind(TextBox.TextProperty, new ReflectionBinding("Depth"));

                CheckBox recurseSubmodulesBox = new CheckBox();
                body.Children.Add(recurseSubmodulesBox);
                Translate(recurseSubmodulesBox, ContentControl.ContentProperty, "CloneRecurseSubmodules");
                recurseSubmodulesBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("RecurseSubmodules"));

                CheckBox bareBox = new CheckBox();
                body.Children.Add(bareBox);
                Translate(bareBox, ContentControl.ContentProperty, "CloneBare");
                bareBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("Bare"));

                CheckBox addToProjectBox = new CheckBox();
                body.Children.Add(addToProjectBox);
                Translate(addToProjectBox, ContentControl.ContentProperty, "CloneAddToProject");
                addToProjectBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("AddToProject"));
                // Checked state and enabled state come from two separate properties, so the box
                // can keep a checked value while disabled.
                addToProjectBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanAddToProject"));

                TextBlock errorText = new TextBlock();
                body.Children.Add(errorText);
                errorText.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
                errorText.Classes.Add("failure");
                errorText.TextWrapping = TextWrapping.Wrap;
                // Visibility is taken from the same Error property through the IsNotEmptyString
                // converter, so the text block's display depends on the error value alone.
                errorText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Error")
                {
                    Converter = AppConverters.IsNotEmptyString
                });

                Border footer = new Border();
                root.Children.Add(footer);
                Grid.SetRow(footer, 2);
                footer.Classes.Add("dialogFooter");
                Grid footerGrid = new Grid();
                footer.Child = footerGrid;
                // The count text fills the star column on the left and the button stack stays
                // right-aligned in the Auto column.
                footerGrid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto)
                };

                TextBlock urlCountText = new TextBlock();
                footerGrid.Children.Add(urlCountText);
                Grid.SetColumn(urlCountText, 0);
                urlCountText.Bind(TextBlock.TextProperty, new ReflectionBinding("UrlCount"));
                urlCountText.Classes.Add("muted");
                urlCountText.VerticalAlignment = VerticalAlignment.Center;

                StackPanel buttons = new StackPanel();
                footerGrid.Children.Add(buttons);
                Grid.SetColumn(buttons, 1);
                buttons.Orientation = Orientation.Horizontal;
                // Spacing of 8 puts a fixed gap between Cancel and Clone without per-button
                // margins.
                buttons.Spacing = 8;

                Button cancelButton = new Button();
                buttons.Children.Add(cancelButton);
                Translate(cancelButton, ContentControl.ContentProperty, "Cancel");
                cancelButton.Bind(Button.CommandProperty, new ReflectionBinding("CancelCommand"));
                // IsCancel lets the Escape key activate this button, which runs the bound
                // CancelCommand.
                cancelButton.IsCancel = true;

                Button cloneButton = new Button();
                buttons.Children.Add(cloneButton);
                Translate(cloneButton, ContentControl.ContentProperty, "CloneRun");
                cloneButton.Bind(Button.CommandProperty, new ReflectionBinding("CloneCommand"));
                // IsDefault lets the Enter key activate Clone; the primary class only affects
                // styling.
                cloneButton.IsDefault = true;
                cloneButton.Classes.Add("primary");

                return root;
            }
        }
    }
}
