/*
 * Builds, in code, the control tree of a dialog for picking stashes across repositories. The tree
 * is a four-row grid holding a title bar, option check boxes and a notice, a table of
 * repositories, and a footer with a count and buttons. Every bound control uses a
 * ReflectionBinding resolved by name against its inherited DataContext. The dialog's data context
 * must therefore expose IsBusy, Pop, RestoreIndex, Notice, Repositories, ActionableCount,
 * CancelCommand and RunCommand. Each table row is a StashPickerRepoViewModel, and its cells are
 * built per row by the three cell builders wrapped in CreateCellTemplate.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using MultiGitGui.App.Converters;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Models;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml
{
    public partial class AddWorktreeView
    {
        private partial class MergeDialogClosure
        {
            /// <summary>
            /// Returns the root Grid typed as object. Nothing here sets a DataContext, so every
            /// binding resolves only once the caller places the tree under a context that has the
            /// named properties.
            /// </summary>
            public static object BuildDialogTree(IServiceProvider serviceProvider)
            {
                // Only the third row is star-sized, so the repository table takes all height left
                // after the title, the options and the footer.
                var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
                root.Classes.Add("dialogPanel");
                root.Classes.Add("medium");

                // Title bar with heading and busy indicator
                var titleBorder = new Border();
                root.Children.Add(titleBorder);
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");

                var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                titleBorder.Child = titlePanel;

                var heading = new TextBlock();
                titlePanel.Children.Add(heading);
                SetLocalized(heading, TextBlock.TextProperty, "StashPickerTitle", serviceProvider);
                heading.Classes.Add("heading");
                heading.VerticalAlignment = VerticalAlignment.Center;

                var spinner = new LoadingSpinner { Width = 14, Height = 14, StrokeThickness = 2 };
                titlePanel.Children.Add(spinner);
                // The spinner's activity and its visibility both follow IsBusy, so it is shown and
                // active only while the context reports busy.
                spinner.Bind(LoadingSpinner.IsActiveProperty, new ReflectionBinding("IsBusy"));
                spinner.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));
                spinner.VerticalAlignment = VerticalAlignment.Center;

                // Options and notice
                var body = new StackPanel();
                root.Children.Add(body);
                Grid.SetRow(body, 1);
                body.Classes.Add("dialogBody");

                var popCheckBox = new CheckBox();
                body.Children.Add(popCheckBox);
                SetLocalized(popCheckBox, ContentControl.ContentProperty, "StashPickerPop", serviceProvider);
                popCheckBox.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("Pop"));

                var restoreIndexCheckBox = new CheckBox();
                body.Children.Add(restoreIndexCheckBox);
                SetLocalized(restoreIndexCheckBox, ContentControl.ContentProperty, "StashRestoreIndex", serviceProvider);
                restoreIndexCheckBox.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("RestoreIndex"));

                var notice = new TextBlock();
                body.Children.Add(notice);
                notice.Bind(TextBlock.TextProperty, new ReflectionBinding("Notice"));
                notice.Classes.Add("muted");
                notice.TextWrapping = TextWrapping.Wrap;
                // The notice's text and its visibility both come from the Notice property; its
                // visibility goes through AppConverters.IsNotEmptyString.
                notice.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Notice") { Converter = AppConverters.IsNotEmptyString });

                // Repository table
                var dataGrid = new DataGrid();
                root.Children.Add(dataGrid);
                Grid.SetRow(dataGrid, 2);
                dataGrid.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("Repositories"));
                // Columns are declared by hand below, so generation from the item properties is
                // turned off.
                dataGrid.AutoGenerateColumns = false;
                dataGrid.CanUserResizeColumns = true;
                dataGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
                dataGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
                // A fixed row height keeps rows even whether a cell shows the combo box or the
                // muted empty label.
                dataGrid.RowHeight = 32;

                var includeColumn = new DataGridTemplateColumn();
                SetLocalized(includeColumn, DataGridColumn.HeaderProperty, "IncludeInBatch", serviceProvider);
                includeColumn.Width = new DataGridLength(70);
                // BuildStashIncludeCell, BuildStashRepositoryCell and BuildStashCell each produce the content of one cell, in the
                // same order as the columns are added.
                includeColumn.CellTemplate = CreateCellTemplate(BuildStashIncludeCell, serviceProvider);
                dataGrid.Columns.Add(includeColumn);

                var repositoryColumn = new DataGridTemplateColumn();
                SetLocalized(repositoryColumn, DataGridColumn.HeaderProperty, "ColRepository", serviceProvider);
                repositoryColumn.Width = new DataGridLength(160);
                // A template column has no bound property of its own, so this path gives the
                // DataGrid a property to sort rows by.
                repositoryColumn.SortMemberPath = "RepositoryName";
                repositoryColumn.CellTemplate = CreateCellTemplate(BuildStashRepositoryCell, serviceProvider);
                dataGrid.Columns.Add(repositoryColumn);

                var stashesColumn = new DataGridTemplateColumn();
                SetLocalized(stashesColumn, DataGridColumn.HeaderProperty, "Stashes", serviceProvider);
                // The star width lets this column fill whatever width the 70 and 160 unit columns
                // leave.
                stashesColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                stashesColumn.CellTemplate = CreateCellTemplate(BuildStashCell, serviceProvider);
                dataGrid.Columns.Add(stashesColumn);

                // Footer with count and buttons
                var footerBorder = new Border();
                root.Children.Add(footerBorder);
                Grid.SetRow(footerBorder, 3);
                footerBorder.Classes.Add("dialogFooter");

                var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                footerBorder.Child = footerGrid;

                var countText = new TextBlock();
                footerGrid.Children.Add(countText);
                Grid.SetColumn(countText, 0);
                countText.Classes.Add("muted");
                countText.VerticalAlignment = VerticalAlignment.Center;
                // ActionableCount is bound straight to Text with no converter or format string.
                countText.Bind(TextBlock.TextProperty, new ReflectionBinding("ActionableCount"));

                var buttonPanel = new StackPanel();
                footerGrid.Children.Add(buttonPanel);
                Grid.SetColumn(buttonPanel, 1);
                buttonPanel.Orientation = Orientation.Horizontal;
                buttonPanel.Spacing = 8;

                var cancelButton = new Button();
                buttonPanel.Children.Add(cancelButton);
                SetLocalized(cancelButton, ContentControl.ContentProperty, "Cancel", serviceProvider);
                cancelButton.Bind(Button.CommandProperty, new ReflectionBinding("CancelCommand"));
                // IsCancel lets the Escape key invoke the cancel command, and IsDefault on the run
                // button lets Enter invoke RunCommand.
                cancelButton.IsCancel = true;

                var runButton = new Button();
                buttonPanel.Children.Add(runButton);
                SetLocalized(runButton, ContentControl.ContentProperty, "StashPickerRun", serviceProvider);
                runButton.Bind(Button.CommandProperty, new ReflectionBinding("RunCommand"));
                runButton.IsDefault = true;
                runButton.Classes.Add("primary");

                return root;
            }

            /// <summary>The include cell: a check box, off for a repository without stashes.</summary>
            private static object BuildStashIncludeCell(IServiceProvider serviceProvider)
            {
                // The serviceProvider argument is unused here. It only matches the delegate shape
                // that CreateCellTemplate expects.
                var include = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center };
                include.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("Include"));
                // Binding IsEnabled to HasStashes stops a repository without stashes from being
                // ticked in this cell.
                include.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("HasStashes"));
                return include;
            }

            /// <summary>The repository cell.</summary>
            private static object BuildStashRepositoryCell(IServiceProvider serviceProvider)
            {
                var name = new TextBlock { Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
                name.Bind(TextBlock.TextProperty, new ReflectionBinding("RepositoryName"));
                return name;
            }

            /// <summary>The stash cell: the repository's stashes to pick from, or its empty label.</summary>
            private static object BuildStashCell(IServiceProvider serviceProvider)
            {
                // This ComboBox and the empty label below occupy the same Panel cell. Their
                // visibility bindings are opposite, so at most one of them shows.
                var stashes = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
                stashes.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Stashes"));
                stashes.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("SelectedStash"));
                stashes.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasStashes"));
                // Each stash is shown as its Ref, two spaces, then its Message, with a trailing
                // ellipsis when it is too wide. For example, Ref "r" and Message "m" become "r
                // m". A null item yields null text instead of throwing.
                stashes.ItemTemplate = new FuncDataTemplate<StashInfo>((stash, _) =>
                    new TextBlock { Text = stash is null ? null : $"{stash.Ref}  {stash.Message}", TextTrimming = TextTrimming.CharacterEllipsis });

                var empty = new TextBlock { Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
                empty.Classes.Add("muted");
                empty.Bind(TextBlock.TextProperty, new ReflectionBinding("EmptyLabel"));
                // The leading "!" negates HasStashes in the binding path, so the label shows only
                // when the combo box is hidden.
                empty.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!HasStashes"));
                // A plain Panel overlays its children instead of stacking them, which lets the two
                // alternatives share one cell.
                return new Panel { Children = { stashes, empty } };
            }

            /// <summary>
            /// Adapts a cell builder into a data template. The serviceProvider is captured by the
            /// closure and passed to the builder each time a cell is created.
            /// </summary>
            private static IDataTemplate CreateCellTemplate(Func<IServiceProvider, object> build, IServiceProvider serviceProvider)
            {
                // The template matches only StashPickerRepoViewModel items, and its item argument
                // is ignored. The built control binds through the DataContext the DataGrid gives
                // each row. The "as Control" cast yields null for a builder that returns something
                // that is not a Control.
                return new FuncDataTemplate<StashPickerRepoViewModel>((_, _) => build(serviceProvider) as Control);
            }
        }
    }
}
