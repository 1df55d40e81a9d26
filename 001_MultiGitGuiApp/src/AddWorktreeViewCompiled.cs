/*
 * Builds the add-worktree dialog as a control tree and returns its root grid. The grid has a title
 * row, a body row and a footer row. Every caption comes from a translation key. The editors,
 * checkboxes, error text and buttons get reflection bindings to data-context properties and
 * commands, so the view only works with a data context exposing those names. Two bindings disable
 * the branch editor and the create-branch box while Detach is true. A converter shows the error
 * line only when Error is a non-empty string.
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

#nullable disable

namespace CompiledAvaloniaXaml;

public partial class AddWorktreeView
{
    private partial class AddWorktreeViewClosure
    {
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                // The translation extension may return a live binding, which lets text follow a
                // language change, or a plain value. Each result is applied the matching way:
                // bound or set directly.
                object value = new TrExtension(key).ProvideValue(serviceProvider);
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }

            TextBlock CreateFieldLabel(string key)
            {
                var label = new TextBlock();
                SetTranslated(label, TextBlock.TextProperty, key);
                label.Classes.Add("fieldLabel");
                return label;
            }

            TextBox CreateEditor(string path)
            {
                var editor = new TextBox();
                // The binding path is the data-context property name, resolved by reflection when
                // the binding runs, so a misspelled path only fails at runtime.
                editor.Bind(TextBox.TextProperty, new ReflectionBinding(path));
                editor.Classes.Add("monoEditor");
                // Keeps each editor single-line, so pressing Enter does not insert a newline.
                editor.AcceptsReturn = false;
                return editor;
            }

            // The title and footer rows size to their content, and the body row takes the
            // remaining height.
            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            root.Classes.Add("dialogPanel");
            root.Classes.Add("medium");

            // Title
            var title = new TextBlock();
            SetTranslated(title, TextBlock.TextProperty, "AddWorktreeTitle");
            title.Classes.Add("heading");
            var titleBorder = new Border { Child = title };
            titleBorder.Classes.Add("dialogTitle");
            Grid.SetRow(titleBorder, 0);
            root.Children.Add(titleBorder);

            // Body
            var pathLabel = CreateFieldLabel("WorktreePath");
            // Zero margin overrides whatever the fieldLabel class gives this first label, since no
            // field sits above it.
            pathLabel.Margin = new Thickness(0);

            var pathBox = CreateEditor("WorktreePath");
            Grid.SetColumn(pathBox, 0);

            var browseButton = new Button();
            Grid.SetColumn(browseButton, 1);
            SetTranslated(browseButton, ContentControl.ContentProperty, "Browse");
            browseButton.Bind(Button.CommandProperty, new ReflectionBinding("BrowseCommand"));
            browseButton.Margin = new Thickness(6, 0, 0, 0);

            // The path box stretches in the star column while the browse button keeps its natural
            // width, with a 6-unit gap on its left.
            var pathRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { pathBox, browseButton }
            };

            var branchLabel = CreateFieldLabel("WorktreeBranch");
            var branchBox = CreateEditor("Branch");
            // The "!" prefix negates the bound value, so checking Detach makes this editor
            // read-only-disabled. The same applies to the create-branch box below.
            branchBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!Detach"));

            var startPointLabel = CreateFieldLabel("WorktreeStartPoint");
            var startPointBox = CreateEditor("StartPoint");

            var createBranchCheck = new CheckBox();
            SetTranslated(createBranchCheck, ContentControl.ContentProperty, "WorktreeCreateBranch");
            createBranchCheck.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("CreateBranch"));
            createBranchCheck.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!Detach"));

            var detachCheck = new CheckBox();
            SetTranslated(detachCheck, ContentControl.ContentProperty, "WorktreeDetach");
            detachCheck.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("Detach"));

            var errorText = new TextBlock();
            errorText.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
            errorText.Classes.Add("failure");
            errorText.TextWrapping = TextWrapping.Wrap;
            // The text and the visibility both bind to Error. The failure line takes no room until
            // the data context sets a non-empty error.
            errorText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Error") { Converter = AppConverters.IsNotEmptyString });

            var body = new StackPanel
            {
                Children =
                {
                    pathLabel,
                    pathRow,
                    branchLabel,
                    branchBox,
                    startPointLabel,
                    startPointBox,
                    createBranchCheck,
                    detachCheck,
                    errorText
                }
            };
            body.Classes.Add("dialogBody");
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            // Footer
            var cancelButton = new Button();
            SetTranslated(cancelButton, ContentControl.ContentProperty, "Cancel");
            cancelButton.Bind(Button.CommandProperty, new ReflectionBinding("CancelCommand"));
            // IsCancel lets the Escape key trigger CancelCommand, and IsDefault on the add button
            // lets Enter trigger AcceptCommand.
            cancelButton.IsCancel = true;

            var addButton = new Button();
            SetTranslated(addButton, ContentControl.ContentProperty, "WorktreeAdd");
            addButton.Bind(Button.CommandProperty, new ReflectionBinding("AcceptCommand"));
            addButton.IsDefault = true;
            addButton.Classes.Add("primary");

            // The buttons are right-aligned with cancel first, so the primary add action sits at
            // the far right.
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { cancelButton, addButton }
            };

            var footer = new Border { Child = buttons };
            footer.Classes.Add("dialogFooter");
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);
            return root;
        }
    }
}
