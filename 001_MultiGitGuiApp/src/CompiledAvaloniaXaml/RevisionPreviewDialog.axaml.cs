/*
 * Builds the control tree of a merge dialog in code and returns it as a four-row Grid: a title
 * with a busy spinner, a body of revision and option fields, a preview DataGrid and a footer with
 * a count and Cancel and Merge buttons. Every value comes from a ReflectionBinding, so it resolves
 * by property name against whatever DataContext the returned root gets. Text for labels, buttons
 * and column headers goes through SetLocalized with a resource key and the same serviceProvider.
 * CreateColumn wraps each preview column's cell builder in a template for
 * RevisionPreviewRowViewModel rows.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using MultiGitGui.App.Converters;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml
{
    public partial class AddWorktreeView
    {
        private partial class MergeDialogClosure
        {
            /// <summary>
            /// Takes serviceProvider only to pass it on to SetLocalized and the cell builders; each
            /// call creates a new, independent tree.
            /// </summary>
            public static object BuildDialog(IServiceProvider serviceProvider)
            {
                var root = new Grid();
                root.Classes.Add("dialogPanel");
                root.Classes.Add("medium");
                // The rows are the title, the body, the preview and the footer; only the preview
                // row is star-sized, so it alone grows or shrinks with the dialog while the other
                // rows keep their content height.
                root.RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto");

                // Title
                var titleBorder = new Border();
                // The control is added to the Grid before Grid.SetRow; the order does not matter
                // because the row is an attached property read at layout time.
                root.Children.Add(titleBorder);
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");
                var titlePanel = new StackPanel();
                titleBorder.Child = titlePanel;
                titlePanel.Orientation = Orientation.Horizontal;
                titlePanel.Spacing = 10.0;

                var titleText = new TextBlock();
                titlePanel.Children.Add(titleText);
                SetLocalized(titleText, TextBlock.TextProperty, "MergeTitle", serviceProvider);
                titleText.Classes.Add("heading");
                titleText.VerticalAlignment = VerticalAlignment.Center;

                var spinner = new LoadingSpinner();
                titlePanel.Children.Add(spinner);
                spinner.Width = 14.0;
                spinner.Height = 14.0;
                spinner.StrokeThickness = 2.0;
                // Both the spinner's activity and its visibility follow IsBusy, so it appears only
                // while the bound model reports work in progress.
                spinner.Bind(LoadingSpinner.IsActiveProperty, new ReflectionBinding("IsBusy"));
                spinner.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));
                spinner.VerticalAlignment = VerticalAlignment.Center;

                // Body
                var body = new StackPanel();
                root.Children.Add(body);
                Grid.SetRow(body, 1);
                body.Classes.Add("dialogBody");

                var revisionLabel = new TextBlock();
                body.Children.Add(revisionLabel);
                SetLocalized(revisionLabel, TextBlock.TextProperty, "MergeRevision", serviceProvider);
                revisionLabel.Classes.Add("fieldLabel");
                // The margin is set explicitly to zero on every side, so this label sits directly
                // against the top of the body.
                revisionLabel.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);

                var revisionRow = new Grid();
                body.Children.Add(revisionRow);
                // The text box takes all remaining width and the refresh button keeps its natural
                // size at the right edge.
                revisionRow.ColumnDefinitions = new ColumnDefinitions("*,Auto");

                var revisionBox = new TextBox();
                revisionRow.Children.Add(revisionBox);
                Grid.SetColumn(revisionBox, 0);
                revisionBox.Bind(TextBox.TextProperty, new ReflectionBinding("Revision"));
                revisionBox.Classes.Add("monoEditor");
                // With AcceptsReturn off, Enter is not taken as a newline here.
                revisionBox.AcceptsReturn = false;

                var refreshButton = new Button();
                revisionRow.Children.Add(refreshButton);
                Grid.SetColumn(refreshButton, 1);
                SetLocalized(refreshButton, ContentControl.ContentProperty, "Refresh", serviceProvider);
                // The refresh button binds to InspectCommand; its enabled state follows that
                // command's CanExecute.
                refreshButton.Bind(Button.CommandProperty, new ReflectionBinding("InspectCommand"));
                refreshButton.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);

                var errorText = new TextBlock();
                body.Children.Add(errorText);
                errorText.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
                errorText.Classes.Add("failure");
                errorText.TextWrapping = TextWrapping.Wrap;
                // The same Error property drives both the text and the visibility, so an empty
                // message takes no space in the body.
                errorText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Error") { Converter = AppConverters.IsNotEmptyString });

                var noFastForwardBox = new CheckBox();
                body.Children.Add(noFastForwardBox);
                SetLocalized(noFastForwardBox, ContentControl.ContentProperty, "MergeNoFastForward", serviceProvider);
                // NoFastForward, FastForwardOnly and Squash are bound independently; nothing in
                // this layout stops more than one box from being checked at once.
                noFastForwardBox.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("NoFastForward"));

                var fastForwardOnlyBox = new CheckBox();
                body.Children.Add(fastForwardOnlyBox);
                SetLocalized(fastForwardOnlyBox, ContentControl.ContentProperty, "MergeFastForwardOnly", serviceProvider);
                fastForwardOnlyBox.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("FastForwardOnly"));

                var squashBox = new CheckBox();
                body.Children.Add(squashBox);
                SetLocalized(squashBox, ContentControl.ContentProperty, "MergeSquash", serviceProvider);
                squashBox.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("Squash"));

                var messageLabel = new TextBlock();
                body.Children.Add(messageLabel);
                SetLocalized(messageLabel, TextBlock.TextProperty, "MergeMessage", serviceProvider);
                messageLabel.Classes.Add("fieldLabel");

                var messageBox = new TextBox();
                body.Children.Add(messageBox);
                messageBox.Bind(TextBox.TextProperty, new ReflectionBinding("Message"));
                // Unlike the revision box, the message box accepts Enter as a newline and wraps,
                // with a minimum height of 60 so several lines stay visible.
                messageBox.AcceptsReturn = true;
                messageBox.MinHeight = 60.0;
                messageBox.TextWrapping = TextWrapping.Wrap;

                // Preview
                var previewGrid = new DataGrid();
                root.Children.Add(previewGrid);
                Grid.SetRow(previewGrid, 2);
                previewGrid.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("Preview"));
                // Columns are not generated from the row type; only the four template columns
                // added below appear.
                previewGrid.AutoGenerateColumns = false;
                previewGrid.IsReadOnly = true;
                previewGrid.CanUserResizeColumns = true;
                previewGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
                previewGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
                previewGrid.RowHeight = 30.0;
                previewGrid.Columns.Add(CreateColumn("ColRepository", new DataGridLength(160.0), "RepositoryName", BuildRepositoryCell, serviceProvider));
                previewGrid.Columns.Add(CreateColumn("ColCommit", new DataGridLength(90.0), "ShortId", BuildCommitCell, serviceProvider));
                // The state column is star-sized, so it takes whatever width the three fixed
                // columns (160, 90 and 70) leave over.
                previewGrid.Columns.Add(CreateColumn("ColState", new DataGridLength(1.0, DataGridLengthUnitType.Star), "Plan", BuildStateCell, serviceProvider));
                // A null sort path leaves SortMemberPath unset for this column, so it gets no
                // member to sort by, unlike the three columns above.
                previewGrid.Columns.Add(CreateColumn("Skip", new DataGridLength(70.0), null, BuildSkipCell, serviceProvider));

                // Footer
                var footerBorder = new Border();
                root.Children.Add(footerBorder);
                Grid.SetRow(footerBorder, 3);
                footerBorder.Classes.Add("dialogFooter");
                var footerGrid = new Grid();
                footerBorder.Child = footerGrid;
                footerGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");

                var countText = new TextBlock();
                footerGrid.Children.Add(countText);
                Grid.SetColumn(countText, 0);
                countText.Classes.Add("muted");
                countText.VerticalAlignment = VerticalAlignment.Center;
                // ActionableCount is bound straight to Text, so the binding turns the value into
                // its string form with no label around it.
                countText.Bind(TextBlock.TextProperty, new ReflectionBinding("ActionableCount"));

                var buttonPanel = new StackPanel();
                footerGrid.Children.Add(buttonPanel);
                Grid.SetColumn(buttonPanel, 1);
                buttonPanel.Orientation = Orientation.Horizontal;
                buttonPanel.Spacing = 8.0;

                var cancelButton = new Button();
                buttonPanel.Children.Add(cancelButton);
                SetLocalized(cancelButton, ContentControl.ContentProperty, "Cancel", serviceProvider);
                cancelButton.Bind(Button.CommandProperty, new ReflectionBinding("CancelCommand"));
                // IsCancel lets Escape invoke CancelCommand, and IsDefault on the merge button
                // lets Enter invoke MergeCommand when the focused control does not take the key
                // itself.
                cancelButton.IsCancel = true;

                var mergeButton = new Button();
                buttonPanel.Children.Add(mergeButton);
                SetLocalized(mergeButton, ContentControl.ContentProperty, "MergeRun", serviceProvider);
                mergeButton.Bind(Button.CommandProperty, new ReflectionBinding("MergeCommand"));
                mergeButton.IsDefault = true;
                mergeButton.Classes.Add("primary");

                return root;
            }

            /// <summary>
            /// Builds one template column whose header text comes from headerKey and whose cells
            /// come from buildCell; sortMemberPath may be null to leave sorting unset.
            /// </summary>
            private static DataGridTemplateColumn CreateColumn(string headerKey, DataGridLength width, string? sortMemberPath, Func<IServiceProvider, object> buildCell, IServiceProvider serviceProvider)
            {
                var column = new DataGridTemplateColumn();
                SetLocalized(column, DataGridColumn.HeaderProperty, headerKey, serviceProvider);
                column.Width = width;
                if (sortMemberPath != null)
                {
                    column.SortMemberPath = sortMemberPath;
                }
                // The template matches items of RevisionPreviewRowViewModel and ignores both the
                // item and the name scope passed in; each cell gets a new control from buildCell,
                // and the cast throws InvalidCastException if buildCell returns something that is
                // not a Control.
                column.CellTemplate = new FuncDataTemplate(
                    typeof(RevisionPreviewRowViewModel),
                    (_, _) => (Control)buildCell(serviceProvider));
                return column;
            }
        }
    }
}
