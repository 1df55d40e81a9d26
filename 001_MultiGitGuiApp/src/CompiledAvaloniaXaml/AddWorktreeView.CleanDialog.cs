/*
 * Builds in code the view for a dialog that lists candidate paths per repository, lets the user
 * tick them and then runs a destructive command. The layout is a four-row grid holding a title, an
 * options area, a read-only table of candidates and a footer. Every shown or edited value is a
 * reflection binding by property name against the data context, so the tree keeps no state of its
 * own. A renamed view-model property therefore isn't caught at compile time. BuildCleanDialog
 * creates the outer tree once, and the table's templates call the three cell builders for each row
 * they realize.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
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
            /// Returns the root grid typed as object, so the caller must cast it. The service
            /// provider is only passed on to SetLocalized here and to the cell builders.
            /// </summary>
            public static object BuildCleanDialog(IServiceProvider serviceProvider)
            {
                var root = new Grid();
                root.Classes.Add("dialogPanel");
                root.Classes.Add("medium");
                // Only the third row is star-sized, so the candidate table takes all height left
                // after the title, options and footer rows are measured at their natural size.
                root.RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(1, GridUnitType.Star)),
                    new RowDefinition(new GridLength(0, GridUnitType.Auto))
                };

                // Title
                var titleBorder = new Border();
                root.Children.Add(titleBorder);
                // The row indices 0 to 3 used in this method match the four row definitions above,
                // in order from top to bottom.
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");
                var titleText = new TextBlock();
                titleBorder.Child = titleText;
                SetLocalized(titleText, TextBlock.TextProperty, "CleanTitle", serviceProvider);
                titleText.Classes.Add("heading");

                // Options
                var scrollViewer = new ScrollViewer();
                root.Children.Add(scrollViewer);
                Grid.SetRow(scrollViewer, 1);
                var body = new StackPanel();
                scrollViewer.Content = body;
                body.Classes.Add("dialogBody");

                var includeDirectories = new CheckBox();
                body.Children.Add(includeDirectories);
                SetLocalized(includeDirectories, ContentControl.ContentProperty, "CleanDirectories", serviceProvider);
                // IsChecked on a toggle button binds two-way by default, so ticking the box writes
                // IncludeDirectories back to the view model.
                includeDirectories.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IncludeDirectories"));

                var includeIgnored = new CheckBox();
                body.Children.Add(includeIgnored);
                SetLocalized(includeIgnored, ContentControl.ContentProperty, "CleanIgnored", serviceProvider);
                // This option and the next are two independent booleans, and the view does nothing
                // to keep them consistent with each other.
                includeIgnored.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IncludeIgnored"));

                var onlyIgnored = new CheckBox();
                body.Children.Add(onlyIgnored);
                SetLocalized(onlyIgnored, ContentControl.ContentProperty, "CleanOnlyIgnored", serviceProvider);
                onlyIgnored.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("OnlyIgnored"));

                var warningBorder = new ContinuousCornerBorder();
                body.Children.Add(warningBorder);
                warningBorder.Classes.Add("dialogWarning");
                var warningText = new TextBlock();
                warningBorder.Child = warningText;
                SetLocalized(warningText, TextBlock.TextProperty, "CleanWarning", serviceProvider);
                warningText.TextWrapping = TextWrapping.Wrap;

                var previewPanel = new StackPanel();
                body.Children.Add(previewPanel);
                previewPanel.Orientation = Orientation.Horizontal;
                previewPanel.Spacing = 8;

                var previewButton = new Button();
                previewPanel.Children.Add(previewButton);
                SetLocalized(previewButton, ContentControl.ContentProperty, "CleanPreview", serviceProvider);
                // The button is enabled or disabled by the bound command's CanExecute, so whether
                // a preview may start is decided outside this view.
                previewButton.Bind(Button.CommandProperty, new ReflectionBinding("PreviewCommand"));

                var spinner = new LoadingSpinner();
                previewPanel.Children.Add(spinner);
                spinner.Width = 14;
                spinner.Height = 14;
                spinner.StrokeThickness = 2;
                // A resource observable, unlike a one-time lookup, updates the brush whenever the
                // resource changes, for example on a theme switch.
                spinner.Bind(LoadingSpinner.BrushProperty, spinner.GetResourceObservable("MggAccentBrush"));
                // IsBusy drives both the animation and the visibility, so the spinner animates
                // only while it can be seen.
                spinner.Bind(LoadingSpinner.IsActiveProperty, new ReflectionBinding("IsBusy"));
                spinner.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));
                spinner.VerticalAlignment = VerticalAlignment.Center;

                var noticeText = new TextBlock();
                previewPanel.Children.Add(noticeText);
                noticeText.Bind(TextBlock.TextProperty, new ReflectionBinding("Notice"));
                noticeText.Classes.Add("muted");
                noticeText.VerticalAlignment = VerticalAlignment.Center;
                noticeText.TextWrapping = TextWrapping.Wrap;

                // Candidates
                var dataGrid = new DataGrid();
                root.Children.Add(dataGrid);
                Grid.SetRow(dataGrid, 2);
                // With AutoGenerateColumns off, only the three columns added below appear,
                // whatever properties the candidate items expose.
                dataGrid.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("Candidates"));
                dataGrid.AutoGenerateColumns = false;
                dataGrid.IsReadOnly = true;
                dataGrid.CanUserResizeColumns = true;
                dataGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
                dataGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
                dataGrid.RowHeight = 24;

                var selectColumn = new DataGridTemplateColumn();
                selectColumn.Header = "";
                selectColumn.Width = new DataGridLength(40);
                selectColumn.MinWidth = 40;
                selectColumn.CanUserResize = false;
                // Every cell gets a fresh control from BuildCleanSelectCell, so no control instance is shared
                // between rows.
                selectColumn.CellTemplate = new FuncDataTemplate<CleanCandidateViewModel>((_, _) => (Control)BuildCleanSelectCell(serviceProvider));
                // The template lambda ignores both of its arguments; the cell's bindings resolve
                // against the row's data context, which the grid sets to that row's candidate.
                dataGrid.Columns.Add(selectColumn);

                var repositoryColumn = new DataGridTemplateColumn();
                SetLocalized(repositoryColumn, DataGridColumn.HeaderProperty, "ColRepository", serviceProvider);
                repositoryColumn.Width = new DataGridLength(180);
                // SortMemberPath names the property used when the header is clicked; it matches
                // the name the cell binds to, so the sort order follows the shown text.
                repositoryColumn.SortMemberPath = "RepositoryName";
                repositoryColumn.CellTemplate = new FuncDataTemplate<CleanCandidateViewModel>((_, _) => (Control)BuildCleanRepositoryCell(serviceProvider));
                dataGrid.Columns.Add(repositoryColumn);

                var pathColumn = new DataGridTemplateColumn();
                SetLocalized(pathColumn, DataGridColumn.HeaderProperty, "ColPath", serviceProvider);
                // The path column takes the remaining width after the fixed 40-pixel and 180-pixel
                // columns; for example, a 700-pixel grid leaves it about 480 pixels.
                pathColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                pathColumn.SortMemberPath = "Path";
                pathColumn.CellTemplate = new FuncDataTemplate<CleanCandidateViewModel>((_, _) => (Control)BuildCleanPathCell(serviceProvider));
                dataGrid.Columns.Add(pathColumn);

                // Footer
                var footerBorder = new Border();
                root.Children.Add(footerBorder);
                Grid.SetRow(footerBorder, 3);
                footerBorder.Classes.Add("dialogFooter");
                var footerGrid = new Grid();
                footerBorder.Child = footerGrid;
                // The star column lets the count text absorb spare width, which pushes the
                // auto-sized button panel to the right edge.
                footerGrid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                };

                var countText = new TextBlock();
                footerGrid.Children.Add(countText);
                Grid.SetColumn(countText, 0);
                // CandidateCount goes straight into Text with no format or label, so any wording
                // must come from the view model's value.
                countText.Bind(TextBlock.TextProperty, new ReflectionBinding("CandidateCount"));
                countText.Classes.Add("muted");
                countText.VerticalAlignment = VerticalAlignment.Center;

                var buttonPanel = new StackPanel();
                footerGrid.Children.Add(buttonPanel);
                Grid.SetColumn(buttonPanel, 1);
                buttonPanel.Orientation = Orientation.Horizontal;
                buttonPanel.Spacing = 8;

                var cancelButton = new Button();
                buttonPanel.Children.Add(cancelButton);
                SetLocalized(cancelButton, ContentControl.ContentProperty, "Cancel", serviceProvider);
                cancelButton.Bind(Button.CommandProperty, new ReflectionBinding("CancelCommand"));
                // IsCancel makes the Escape key click this button, which runs CancelCommand.
                cancelButton.IsCancel = true;

                var runButton = new Button();
                buttonPanel.Children.Add(runButton);
                SetLocalized(runButton, ContentControl.ContentProperty, "CleanRun", serviceProvider);
                // Unlike the cancel button, this button isn't marked IsDefault, so pressing Enter
                // never starts DeleteCommand.
                runButton.Bind(Button.CommandProperty, new ReflectionBinding("DeleteCommand"));
                // The destructive class only selects a style; the button's behaviour is unchanged.
                runButton.Classes.Add("destructive");

                return root;
            }

            /// <summary>The select cell: whether this candidate is deleted.</summary>
            private static object BuildCleanSelectCell(IServiceProvider serviceProvider)
            {
                // The checkbox is centered in the fixed 40-pixel column, and its two-way IsChecked
                // binding writes each toggle back to that row's candidate.
                var select = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center };
                select.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsChecked"));
                return select;
            }

            /// <summary>The repository cell.</summary>
            private static object BuildCleanRepositoryCell(IServiceProvider serviceProvider)
            {
                // The margin is 6 on the left and right and 0 on the top and bottom, which keeps
                // the text off the cell borders within the 24-pixel row height.
                var name = new TextBlock { Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
                name.Bind(TextBlock.TextProperty, new ReflectionBinding("RepositoryName"));
                return name;
            }

            /// <summary>The path cell, relative to the repository.</summary>
            private static object BuildCleanPathCell(IServiceProvider serviceProvider)
            {
                // CharacterEllipsis cuts a path that is too long at its end and adds an ellipsis,
                // so the start of the path stays visible when the star column is narrow.
                var path = new TextBlock { Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                // The mono class only selects a style for paths; it changes nothing about the
                // binding or trimming.
                path.Classes.Add("mono");
                path.Bind(TextBlock.TextProperty, new ReflectionBinding("Path"));
                return path;
            }
        }
    }
}
