using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Data;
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
            public static object Build(IServiceProvider services)
            {
                var root = new Grid();
                root.Classes.Add("dialogPanel");
                root.Classes.Add("medium");
                root.RowDefinitions = new RowDefinitions("Auto,*,Auto");

                // Title
                var titleBorder = new Border();
                root.Children.Add(titleBorder);
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");
                var titleText = new TextBlock();
                titleBorder.Child = titleText;
                ApplyTranslation(titleText, TextBlock.TextProperty, "InitTitle", services);
                titleText.Classes.Add("heading");

                // Body
                var scrollViewer = new ScrollViewer();
                root.Children.Add(scrollViewer);
                Grid.SetRow(scrollViewer, 1);
                var body = new StackPanel();
                scrollViewer.Content = body;
                body.Classes.Add("dialogBody");

                var directoryLabel = new TextBlock();
                body.Children.Add(directoryLabel);
                ApplyTranslation(directoryLabel, TextBlock.TextProperty, "InitTargetDirectory", services);
                directoryLabel.Classes.Add("fieldLabel");
                directoryLabel.Margin = new Thickness(0d, 0d, 0d, 0d);

                var directoryGrid = new Grid();
                body.Children.Add(directoryGrid);
                directoryGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");

                var directoryBox = new TextBox();
                directoryGrid.Children.Add(directoryBox);
                Grid.SetColumn(directoryBox, 0);
                directoryBox.Bind(TextBox.TextProperty, new ReflectionBinding("Directory"));

                var browseButton = new Button();
                directoryGrid.Children.Add(browseButton);
                Grid.SetColumn(browseButton, 1);
                ApplyTranslation(browseButton, ContentControl.ContentProperty, "Browse", services);
                browseButton.Bind(Button.CommandProperty, new ReflectionBinding("BrowseCommand"));
                browseButton.Margin = new Thickness(6d, 0d, 0d, 0d);

                var branchLabel = new TextBlock();
                body.Children.Add(branchLabel);
                ApplyTranslation(branchLabel, TextBlock.TextProperty, "InitInitialBranch", services);
                branchLabel.Classes.Add("fieldLabel");

                var branchBox = new TextBox();
                body.Children.Add(branchBox);
                branchBox.Bind(TextBox.TextProperty, new ReflectionBinding("InitialBranch"));
                branchBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!Bare"));

                var bareCheckBox = new CheckBox();
                body.Children.Add(bareCheckBox);
                ApplyTranslation(bareCheckBox, ContentControl.ContentProperty, "InitBare", services);
                bareCheckBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("Bare"));

                var initialCommitCheckBox = new CheckBox();
                body.Children.Add(initialCommitCheckBox);
                ApplyTranslation(initialCommitCheckBox, ContentControl.ContentProperty, "InitCreateInitialCommit", services);
                initialCommitCheckBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("CreateInitialCommit"));
                initialCommitCheckBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!Bare"));

                var gitIgnoreCheckBox = new CheckBox();
                body.Children.Add(gitIgnoreCheckBox);
                ApplyTranslation(gitIgnoreCheckBox, ContentControl.ContentProperty, "InitWriteGitIgnore", services);
                gitIgnoreCheckBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("WriteGitIgnore"));
                gitIgnoreCheckBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!Bare"));

                var projectPanel = new StackPanel();
                body.Children.Add(projectPanel);
                projectPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ProjectOptions.Count")
                {
                    Converter = AppConverters.IsNotZero,
                });

                var projectLabel = new TextBlock();
                projectPanel.Children.Add(projectLabel);
                ApplyTranslation(projectLabel, TextBlock.TextProperty, "InitProject", services);
                projectLabel.Classes.Add("fieldLabel");

                var projectComboBox = new ComboBox();
                projectPanel.Children.Add(projectComboBox);
                projectComboBox.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ProjectOptions"));
                projectComboBox.DisplayMemberBinding = new ReflectionBinding("Name");
                projectComboBox.SelectedValueBinding = new ReflectionBinding("Id");
                projectComboBox.Bind(SelectingItemsControl.SelectedValueProperty, new ReflectionBinding("SelectedProjectId"));

                var errorText = new TextBlock();
                body.Children.Add(errorText);
                errorText.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
                errorText.Classes.Add("failure");
                errorText.TextWrapping = TextWrapping.Wrap;
                errorText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Error")
                {
                    Converter = AppConverters.IsNotEmptyString,
                });

                // Footer
                var footerBorder = new Border();
                root.Children.Add(footerBorder);
                Grid.SetRow(footerBorder, 2);
                footerBorder.Classes.Add("dialogFooter");
                var footerPanel = new StackPanel();
                footerBorder.Child = footerPanel;
                footerPanel.HorizontalAlignment = HorizontalAlignment.Right;
                footerPanel.Orientation = Orientation.Horizontal;
                footerPanel.Spacing = 8d;

                var cancelButton = new Button();
                footerPanel.Children.Add(cancelButton);
                ApplyTranslation(cancelButton, ContentControl.ContentProperty, "Cancel", services);
                cancelButton.Bind(Button.CommandProperty, new ReflectionBinding("CancelCommand"));
                cancelButton.IsCancel = true;

                var runButton = new Button();
                footerPanel.Children.Add(runButton);
                ApplyTranslation(runButton, ContentControl.ContentProperty, "InitRun", services);
                runButton.Bind(Button.CommandProperty, new ReflectionBinding("AcceptCommand"));
                runButton.IsDefault = true;
                runButton.Classes.Add("primary");

                return root;
            }

            private static void ApplyTranslation(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
            {
                object value = new TrExtension(key).ProvideValue(services);
                if (value is BindingBase binding)
                {
                    target.Bind(property, binding);
                }
                else
                {
                    target.SetValue(property, value);
                }
            }
        }
    }
}
