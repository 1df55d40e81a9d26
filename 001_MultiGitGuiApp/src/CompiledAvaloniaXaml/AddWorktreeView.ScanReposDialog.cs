/*
 * Builds the scan-repositories dialog as a tree of Avalonia controls, one created and configured
 * at a time instead of parsed from markup. BuildScanReposDialog lays out a six-row grid: a title,
 * a form body, an action and status row, a results grid, a warnings list and a footer. Almost
 * every input, label and command reaches the view model through ReflectionBinding paths that
 * resolve against the DataContext at runtime, so renaming a view model property breaks its binding
 * without a build error. The small private helpers keep one pattern for translated text, buttons,
 * check boxes, muted labels and data-grid cell templates.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media.Immutable;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml
{
    public partial class AddWorktreeView
    {
        private partial class AddWorktreeViewClosure
        {
            /// <summary>
            /// Takes a service provider because the translation extension and the deferred cell
            /// templates both need it to resolve their values. It returns the root grid as object,
            /// and the caller is expected to give it a DataContext that exposes the bound paths.
            /// </summary>
            public static unsafe object BuildScanReposDialog(IServiceProvider serviceProvider)
            {
                // The dialogPanel and xlarge classes leave sizing and look to styles, so this code
                // sets only layout-specific margins and widths.
                var root = new Grid();
                root.Classes.Add("dialogPanel");
                root.Classes.Add("xlarge");
                // Only row 3 is star-sized, so the results DataGrid takes all height left over
                // after the title, body, action row, warnings and footer get their natural sizes.
                root.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto");

                var title = new Border();
                root.Children.Add(title);
                Grid.SetRow(title, 0);
                title.Classes.Add("dialogTitle");
                var titleText = new TextBlock();
                title.Child = titleText;
                // Tr may return either a ready value or a binding for live language switching, and
                // SetOrBind applies whichever form it gets.
                SetOrBind(titleText, TextBlock.TextProperty, Tr(serviceProvider, "ScanTitle"));
                titleText.Classes.Add("heading");

                var body = new StackPanel();
                root.Children.Add(body);
                Grid.SetRow(body, 1);
                body.Classes.Add("dialogBody");

                var rootLabel = new TextBlock();
                body.Children.Add(rootLabel);
                SetOrBind(rootLabel, TextBlock.TextProperty, Tr(serviceProvider, "ScanRoot"));
                rootLabel.Classes.Add("fieldLabel");
                // The explicit zero margin overrides any margin the fieldLabel style would give
                // this first label.
                rootLabel.Margin = new Thickness(0, 0, 0, 0);

                var rootRow = new Grid();
                body.Children.Add(rootRow);
                // The text box stretches in the star column while the browse button keeps its
                // natural width in the Auto column.
                rootRow.ColumnDefinitions = new ColumnDefinitions("*,Auto");
                var rootBox = new TextBox();
                rootRow.Children.Add(rootBox);
                Grid.SetColumn(rootBox, 0);
                // Root holds the folder path that BrowseCommand and ScanCommand are expected to
                // work from; typing and browsing both land in this one property.
                rootBox.Bind(TextBox.TextProperty, new ReflectionBinding("Root"));
                var browseButton = CreateButton(serviceProvider, "Browse", "BrowseCommand");
                rootRow.Children.Add(browseButton);
                Grid.SetColumn(browseButton, 1);
                browseButton.Margin = new Thickness(8, 0, 0, 0);

                var optionsPanel = new StackPanel();
                body.Children.Add(optionsPanel);
                optionsPanel.Orientation = Orientation.Horizontal;
                optionsPanel.Spacing = 12;
                // Each check box binds its IsChecked two-way to a boolean scan option, and all
                // three share one horizontal row spaced 12 pixels apart.
                optionsPanel.Children.Add(CreateCheckBox(serviceProvider, "ScanIncludeBare", "IncludeBare"));
                optionsPanel.Children.Add(CreateCheckBox(serviceProvider, "ScanDescend", "DescendIntoRepositories"));
                optionsPanel.Children.Add(CreateCheckBox(serviceProvider, "ScanFollowLinks", "FollowSymbolicLinks"));

                var projectLabel = new TextBlock();
                body.Children.Add(projectLabel);
                SetOrBind(projectLabel, TextBlock.TextProperty, Tr(serviceProvider, "ScanAddToProject"));
                projectLabel.Classes.Add("fieldLabel");

                var projectRow = new Grid();
                body.Children.Add(projectRow);
                // Three equal star columns but only two children, so the combo and the new-name
                // box each get one third of the row width.
                projectRow.ColumnDefinitions = new ColumnDefinitions("*,*,*");
                var projectBox = new ComboBox();
                projectRow.Children.Add(projectBox);
                Grid.SetColumn(projectBox, 0);
                // The combo shows ProjectOptions and writes the choice back to SelectedProject,
                // and the view model's IsNewProjectSelected is expected to follow that choice.
                projectBox.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ProjectOptions"));
                projectBox.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("SelectedProject"));
                projectBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                var newProjectBox = new TextBox();
                projectRow.Children.Add(newProjectBox);
                Grid.SetColumn(newProjectBox, 1);
                newProjectBox.Bind(TextBox.TextProperty, new ReflectionBinding("NewProjectName"));
                // The new-project name box only appears when IsNewProjectSelected is true, so a
                // name can be typed only after choosing the new-project entry.
                newProjectBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsNewProjectSelected"));
                newProjectBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                newProjectBox.Margin = new Thickness(8, 0, 0, 0);

                var advanced = new Expander();
                body.Children.Add(advanced);
                advanced.Classes.Add("advancedSettings");
                // The advanced limits start collapsed; their bound values still apply to a scan
                // whether or not the section is open.
                advanced.IsExpanded = false;
                advanced.HorizontalAlignment = HorizontalAlignment.Stretch;
                var advancedHeader = new TextBlock();
                advanced.Header = advancedHeader;
                SetOrBind(advancedHeader, TextBlock.TextProperty, Tr(serviceProvider, "ScanAdvancedSettings"));
                advancedHeader.Classes.Add("muted");

                var advancedContent = new StackPanel();
                advanced.Content = advancedContent;
                advancedContent.Spacing = 8;

                var limitsPanel = new StackPanel();
                advancedContent.Children.Add(limitsPanel);
                limitsPanel.Orientation = Orientation.Horizontal;
                limitsPanel.Spacing = 8;
                limitsPanel.Children.Add(CreateMutedLabel(serviceProvider, "ScanDepth"));
                var depthBox = new NumericUpDown();
                limitsPanel.Children.Add(depthBox);
                // Depth is kept between 1 and 30 by the control, and FormatString "0" shows it as
                // a whole number even though NumericUpDown holds a decimal.
                depthBox.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("MaxDepth"));
                depthBox.Minimum = 1;
                depthBox.Maximum = 30;
                // Width comes from a resource observable, so it follows the MggNumericCompactWidth
                // resource and updates if the resource changes.
                depthBox.Bind(Layoutable.WidthProperty, depthBox.GetResourceObservable("MggNumericCompactWidth"));
                depthBox.FormatString = "0";
                limitsPanel.Children.Add(CreateMutedLabel(serviceProvider, "ScanMaxVisited"));
                var visitedBox = new NumericUpDown();
                limitsPanel.Children.Add(visitedBox);
                // Visited limit ranges from 100 to 1,000,000 in steps of 1000, so one spin up from
                // 100 gives 1100, and the control caps input at the bounds.
                visitedBox.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("MaxVisited"));
                visitedBox.Minimum = 100;
                visitedBox.Maximum = 1000000;
                visitedBox.Increment = 1000;
                visitedBox.Bind(Layoutable.WidthProperty, visitedBox.GetResourceObservable("MggNumericWideWidth"));
                visitedBox.FormatString = "0";

                var ignoredLabel = new TextBlock();
                advancedContent.Children.Add(ignoredLabel);
                SetOrBind(ignoredLabel, TextBlock.TextProperty, Tr(serviceProvider, "ScanIgnored"));
                ignoredLabel.Classes.Add("fieldLabel");
                ignoredLabel.Margin = new Thickness(0, 0, 0, 0);
                var ignoredBox = new TextBox();
                advancedContent.Children.Add(ignoredBox);
                ignoredBox.Bind(TextBox.TextProperty, new ReflectionBinding("IgnoredNames"));

                var actionRow = new Grid();
                root.Children.Add(actionRow);
                Grid.SetRow(actionRow, 2);
                actionRow.ColumnDefinitions = new ColumnDefinitions("Auto,*");
                actionRow.Margin = new Thickness(14, 0, 14, 8);

                var scanButtons = new StackPanel();
                actionRow.Children.Add(scanButtons);
                scanButtons.Orientation = Orientation.Horizontal;
                scanButtons.Spacing = 8;
                var scanButton = new Button();
                scanButtons.Children.Add(scanButton);
                // Scan button text is bound rather than translated here, so the view model can
                // change the label, for example while a scan is running.
                scanButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("ScanButtonLabel"));
                scanButton.Bind(Button.CommandProperty, new ReflectionBinding("ScanCommand"));
                scanButtons.Children.Add(CreateButton(serviceProvider, "SelectAll", "SelectAllCommand"));
                scanButtons.Children.Add(CreateButton(serviceProvider, "SelectNone", "SelectNoneCommand"));

                var statusPanel = new StackPanel();
                actionRow.Children.Add(statusPanel);
                Grid.SetColumn(statusPanel, 1);
                statusPanel.Orientation = Orientation.Horizontal;
                statusPanel.Spacing = 8;
                statusPanel.HorizontalAlignment = HorizontalAlignment.Right;
                statusPanel.VerticalAlignment = VerticalAlignment.Center;
                // One IsScanning flag both animates and shows the spinner, so when scanning stops
                // the spinner is hidden and inactive together.
                var spinner = new LoadingSpinner();
                statusPanel.Children.Add(spinner);
                spinner.Width = 14;
                spinner.Height = 14;
                spinner.StrokeThickness = 2;
                spinner.Bind(LoadingSpinner.BrushProperty, spinner.GetResourceObservable("MggAccentBrush"));
                // IsActive and IsVisible are bound separately on purpose: hiding alone would not
                // stop the animation, and stopping alone would leave a still spinner on screen.
                spinner.Bind(LoadingSpinner.IsActiveProperty, new ReflectionBinding("IsScanning"));
                spinner.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsScanning"));
                spinner.VerticalAlignment = VerticalAlignment.Center;
                var visitedText = new TextBlock();
                statusPanel.Children.Add(visitedText);
                visitedText.Classes.Add("muted");
                visitedText.VerticalAlignment = VerticalAlignment.Center;
                // StringFormat "{0}" turns the numeric VisitedCount into display text without any
                // extra wording around it.
                visitedText.Bind(TextBlock.TextProperty, new ReflectionBinding("VisitedCount") { StringFormat = "{0}" });
                var noticeText = new TextBlock();
                statusPanel.Children.Add(noticeText);
                noticeText.Bind(TextBlock.TextProperty, new ReflectionBinding("Notice"));
                noticeText.Classes.Add("muted");
                noticeText.VerticalAlignment = VerticalAlignment.Center;
                noticeText.TextWrapping = Avalonia.Media.TextWrapping.Wrap;

                // Results fills the star row, and columns are declared by hand because
                // AutoGenerateColumns is turned off just below.
                var results = new DataGrid();
                root.Children.Add(results);
                Grid.SetRow(results, 3);
                results.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("Results"));
                results.AutoGenerateColumns = false;
                results.Margin = new Thickness(14, 0, 14, 0);
                // Read-only grid: rows can be sorted and resized but not edited, so selection must
                // go through the template in the first column.
                results.IsReadOnly = true;
                results.CanUserResizeColumns = true;
                results.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
                results.HeadersVisibility = DataGridHeadersVisibility.Column;
                results.RowHeight = 28;
                results.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;

                // The unlabeled, fixed 40-pixel column is not resizable and holds the per-row
                // selection cell built by BuildScanSelectCell.
                var selectColumn = new DataGridTemplateColumn();
                selectColumn.Header = "";
                selectColumn.Width = new DataGridLength(40);
                selectColumn.MinWidth = 40;
                selectColumn.CanUserResize = false;
                // The & takes a static function pointer to the cell builder, which runs once for
                // each cell the grid realizes rather than once here.
                selectColumn.CellTemplate = CreateCellTemplate(serviceProvider, &BuildScanSelectCell);
                results.Columns.Add(selectColumn);
                // Each template column pairs a header key, width, minimum width, sort property and
                // cell builder; the sort property lets header clicks sort by Name even though the
                // cell is templated.
                results.Columns.Add(CreateTemplateColumn(serviceProvider, "ColName", 140, 100, "Name", &BuildScanNameCell));
                var kindColumn = new DataGridTextColumn();
                SetOrBind(kindColumn, DataGridColumn.HeaderProperty, Tr(serviceProvider, "ColKind"));
                kindColumn.Width = new DataGridLength(90);
                kindColumn.MinWidth = 70;
                kindColumn.IsReadOnly = true;
                // Kind uses a plain text column, so the grid sorts it by its binding path without
                // needing SortMemberPath.
                kindColumn.Binding = new ReflectionBinding("Kind");
                results.Columns.Add(kindColumn);
                results.Columns.Add(CreateTemplateColumn(serviceProvider, "ColBranch", 120, 80, "Branch", &BuildScanBranchCell));
                results.Columns.Add(CreateTemplateColumn(serviceProvider, "ColPath", 260, 160, "Path", &BuildScanPathCell));
                results.Columns.Add(CreateTemplateColumn(serviceProvider, "ColUrl", 160, 120, "OriginUrl", &BuildScanOriginUrlCell));

                var warnings = new ListBox();
                root.Children.Add(warnings);
                Grid.SetRow(warnings, 4);
                warnings.Classes.Add("dense");
                warnings.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Warnings"));
                warnings.MaxHeight = 90;
                warnings.Margin = new Thickness(14, 4, 14, 0);
                // The ARGB value has a zero alpha byte, so the list draws no visible background
                // behind the warning lines.
                warnings.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
                // Visibility is bound to Warnings.Count rather than to a boolean, so the list's
                // presence follows how many warnings the view model holds.
                warnings.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Warnings.Count"));

                var footer = new Border();
                root.Children.Add(footer);
                Grid.SetRow(footer, 5);
                footer.Classes.Add("dialogFooter");
                var footerGrid = new Grid();
                footer.Child = footerGrid;
                footerGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");

                var selectedCountText = new TextBlock();
                footerGrid.Children.Add(selectedCountText);
                Grid.SetColumn(selectedCountText, 0);
                selectedCountText.Classes.Add("muted");
                selectedCountText.VerticalAlignment = VerticalAlignment.Center;
                // SelectedCount is shown as raw bound text with no format or translation around
                // it.
                selectedCountText.Bind(TextBlock.TextProperty, new ReflectionBinding("SelectedCount"));

                var footerButtons = new StackPanel();
                footerGrid.Children.Add(footerButtons);
                Grid.SetColumn(footerButtons, 1);
                footerButtons.Orientation = Orientation.Horizontal;
                footerButtons.Spacing = 8;
                var cancelButton = CreateButton(serviceProvider, "Cancel", "CancelCommand");
                footerButtons.Children.Add(cancelButton);
                // IsCancel lets the Escape key trigger CancelCommand, and IsDefault below lets
                // Enter trigger the import.
                cancelButton.IsCancel = true;
                var importButton = CreateButton(serviceProvider, "ScanImportSelected", "ImportCommand");
                footerButtons.Children.Add(importButton);
                // Enter runs ImportCommand from anywhere in the dialog, so that command's
                // CanExecute is what stops an import with nothing selected.
                importButton.IsDefault = true;
                importButton.Classes.Add("primary");

                return root;
            }

            /// <summary>
            /// A new TrExtension is made per call, and its ProvideValue result is passed on
            /// unchanged, so callers must accept either a value or a binding.
            /// </summary>
            private static object Tr(IServiceProvider serviceProvider, string key)
            {
                return new TrExtension(key).ProvideValue(serviceProvider);
            }

            /// <summary>
            /// Routes a binding to Bind and anything else to SetValue; without this check, a
            /// binding object passed to SetValue would become the literal property value.
            /// </summary>
            private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object value)
            {
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }

            /// <summary>
            /// Creates a button whose content comes from a translation key and whose Command is
            /// bound by path to the DataContext.
            /// </summary>
            private static Button CreateButton(IServiceProvider serviceProvider, string textKey, string commandPath)
            {
                var button = new Button();
                SetOrBind(button, ContentControl.ContentProperty, Tr(serviceProvider, textKey));
                button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
                return button;
            }

            /// <summary>
            /// Same pattern as CreateButton, but the path feeds IsChecked, so the bound property
            /// must hold a boolean or nullable boolean.
            /// </summary>
            private static CheckBox CreateCheckBox(IServiceProvider serviceProvider, string textKey, string checkedPath)
            {
                var checkBox = new CheckBox();
                SetOrBind(checkBox, ContentControl.ContentProperty, Tr(serviceProvider, textKey));
                checkBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding(checkedPath));
                return checkBox;
            }

            /// <summary>
            /// Muted, vertically centered label used beside the numeric boxes so the text lines up
            /// with their middle.
            /// </summary>
            private static TextBlock CreateMutedLabel(IServiceProvider serviceProvider, string textKey)
            {
                var label = new TextBlock();
                SetOrBind(label, TextBlock.TextProperty, Tr(serviceProvider, textKey));
                label.Classes.Add("muted");
                label.VerticalAlignment = VerticalAlignment.Center;
                return label;
            }

            /// <summary>
            /// Sets the translated header, fixed starting width, lower resize bound and sort path,
            /// then reuses CreateCellTemplate so every templated column builds its cells the same
            /// way.
            /// </summary>
            private static unsafe DataGridTemplateColumn CreateTemplateColumn(IServiceProvider serviceProvider, string headerKey, double width, double minWidth, string sortMemberPath, delegate*<IServiceProvider, object> build)
            {
                var column = new DataGridTemplateColumn();
                SetOrBind(column, DataGridColumn.HeaderProperty, Tr(serviceProvider, headerKey));
                column.Width = new DataGridLength(width);
                column.MinWidth = minWidth;
                column.SortMemberPath = sortMemberPath;
                column.CellTemplate = CreateCellTemplate(serviceProvider, build);
                return column;
            }

            /// <summary>
            /// DataType ties the template to ScanResultViewModel, so it only matches rows whose
            /// items are of that type.
            /// </summary>
            private static unsafe DataTemplate CreateCellTemplate(IServiceProvider serviceProvider, delegate*<IServiceProvider, object> build)
            {
                var template = new DataTemplate();
                template.DataType = typeof(ScanResultViewModel);
                // The function pointer is cast to nint and wrapped in a deferred factory, which
                // calls the builder with the service provider each time a cell's content is
                // needed.
                template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)build, serviceProvider);
                return template;
            }
        }
    }
}
