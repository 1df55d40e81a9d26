/*
 * Builds the visual tree of a rebase dialog in code. It has a title with a busy spinner, fields
 * for an upstream and an onto revision, two option checkboxes, a read-only preview grid with one
 * row per repository, and a footer with a count and Cancel and Run buttons. Every changing value
 * comes from ReflectionBinding paths such as Upstream, Preview and RebaseCommand, resolved at
 * runtime against the DataContext the returned control inherits, so the view model's property
 * names must match these strings exactly. All user-facing text goes through SetLocalized, which
 * turns a resource key into either a binding or a fixed value.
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
            /// Returns a new tree on every call. serviceProvider is passed on to SetLocalized and
            /// to the cell builders so the text inside cells can be localized too.
            /// </summary>
            public static object BuildContent(IServiceProvider serviceProvider)
            {
                // Title, body and footer size to their content, while the star row gives the
                // preview grid all remaining height. A long preview list therefore scrolls inside
                // the grid instead of pushing the footer out of view.
                var root = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                };
                // These are style classes only; the look comes from styles whose selectors match
                // these names.
                root.Classes.Add("dialogPanel");
                root.Classes.Add("medium");

                // Title
                var titleText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                };
                SetLocalized(titleText, TextBlock.TextProperty, "RebaseTitle", serviceProvider);
                titleText.Classes.Add("heading");

                var spinner = new LoadingSpinner
                {
                    Width = 14,
                    Height = 14,
                    StrokeThickness = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Both properties follow IsBusy, so the spinner is shown and active only while the
                // view model reports work in progress, and takes no space otherwise.
                spinner.Bind(LoadingSpinner.IsActiveProperty, new ReflectionBinding("IsBusy"));
                spinner.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));

                var titleRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                };
                // The order of the children sets the horizontal order, so the spinner sits to the
                // right of the title text.
                titleRow.Children.Add(titleText);
                titleRow.Children.Add(spinner);

                var titleBorder = new Border
                {
                    Child = titleRow,
                };
                titleBorder.Classes.Add("dialogTitle");
                // Row indexes must line up with the RowDefinitions above: 0 is the title, 1 the
                // body, 2 the preview and 3 the footer.
                Grid.SetRow(titleBorder, 0);
                root.Children.Add(titleBorder);

                // Body
                var body = new StackPanel();
                Grid.SetRow(body, 1);
                body.Classes.Add("dialogBody");

                var upstreamLabel = new TextBlock
                {
                    Margin = new Thickness(0, 0, 0, 0),
                };
                SetLocalized(upstreamLabel, TextBlock.TextProperty, "RebaseUpstream", serviceProvider);
                upstreamLabel.Classes.Add("fieldLabel");
                body.Children.Add(upstreamLabel);

                // The star column lets the text box stretch, while the refresh button keeps its
                // natural width at the right.
                var upstreamRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                };

                var upstreamBox = new TextBox
                {
                    AcceptsReturn = false,
                };
                Grid.SetColumn(upstreamBox, 0);
                // TextBox.Text binds two-way by default, so typing writes the value back to
                // Upstream on the view model.
                upstreamBox.Bind(TextBox.TextProperty, new ReflectionBinding("Upstream"));
                upstreamBox.Classes.Add("monoEditor");
                upstreamRow.Children.Add(upstreamBox);

                var refreshButton = new Button
                {
                    Margin = new Thickness(6, 0, 0, 0),
                };
                Grid.SetColumn(refreshButton, 1);
                SetLocalized(refreshButton, ContentControl.ContentProperty, "Refresh", serviceProvider);
                // Refresh runs InspectCommand, and the button is disabled automatically whenever
                // that command reports it cannot execute.
                refreshButton.Bind(Button.CommandProperty, new ReflectionBinding("InspectCommand"));
                upstreamRow.Children.Add(refreshButton);

                body.Children.Add(upstreamRow);

                var upstreamHint = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                };
                SetLocalized(upstreamHint, TextBlock.TextProperty, "RebaseUpstreamHint", serviceProvider);
                upstreamHint.Classes.Add("muted");
                body.Children.Add(upstreamHint);

                var ontoLabel = new TextBlock();
                SetLocalized(ontoLabel, TextBlock.TextProperty, "RebaseOnto", serviceProvider);
                ontoLabel.Classes.Add("fieldLabel");
                body.Children.Add(ontoLabel);

                var ontoBox = new TextBox
                {
                    AcceptsReturn = false,
                };
                ontoBox.Bind(TextBox.TextProperty, new ReflectionBinding("Onto"));
                ontoBox.Classes.Add("monoEditor");
                // The placeholder shows only while Onto is empty, so this hint appears inside the
                // box rather than as a separate text block like the upstream hint.
                SetLocalized(ontoBox, TextBox.PlaceholderTextProperty, "RebaseOntoHint", serviceProvider);
                body.Children.Add(ontoBox);

                var errorText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                };
                errorText.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
                errorText.Classes.Add("failure");
                // A second binding on the same path drives visibility through IsNotEmptyString.
                // When there is no error, the block is hidden and leaves no empty gap.
                errorText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Error")
                {
                    Converter = AppConverters.IsNotEmptyString,
                });
                body.Children.Add(errorText);

                var autostashBox = new CheckBox();
                SetLocalized(autostashBox, ContentControl.ContentProperty, "RebaseAutostash", serviceProvider);
                // The checked state is written back into Autostash, and the same pattern applies
                // to RebaseMerges below.
                autostashBox.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("Autostash"));
                body.Children.Add(autostashBox);

                var rebaseMergesBox = new CheckBox();
                SetLocalized(rebaseMergesBox, ContentControl.ContentProperty, "RebaseMerges", serviceProvider);
                rebaseMergesBox.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("RebaseMerges"));
                body.Children.Add(rebaseMergesBox);

                root.Children.Add(body);

                // Preview
                var previewGrid = new DataGrid
                {
                    AutoGenerateColumns = false,
                    IsReadOnly = true,
                    CanUserResizeColumns = true,
                    GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                    HeadersVisibility = DataGridHeadersVisibility.Column,
                    RowHeight = 30,
                };
                Grid.SetRow(previewGrid, 2);
                // Preview supplies the rows. Each row becomes the DataContext of its cells, which
                // is how the cells built by the helper methods get their data.
                previewGrid.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("Preview"));

                var repositoryColumn = new DataGridTemplateColumn
                {
                    Width = new DataGridLength(160),
                    SortMemberPath = "RepositoryName",
                    CellTemplate = new FuncDataTemplate<RevisionPreviewRowViewModel>((_, _) => (Control)BuildRepositoryCell(serviceProvider)),
                };
                SetLocalized(repositoryColumn, DataGridColumn.HeaderProperty, "ColRepository", serviceProvider);
                previewGrid.Columns.Add(repositoryColumn);

                var commitColumn = new DataGridTemplateColumn
                {
                    Width = new DataGridLength(90),
                    SortMemberPath = "ShortId",
                    CellTemplate = new FuncDataTemplate<RevisionPreviewRowViewModel>((_, _) => (Control)BuildCommitCell(serviceProvider)),
                };
                SetLocalized(commitColumn, DataGridColumn.HeaderProperty, "ColCommit", serviceProvider);
                previewGrid.Columns.Add(commitColumn);

                // With a star width, this column takes whatever width remains after the fixed 160,
                // 90 and 70 pixel columns.
                var stateColumn = new DataGridTemplateColumn
                {
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                    SortMemberPath = "Plan",
                    CellTemplate = new FuncDataTemplate<RevisionPreviewRowViewModel>((_, _) => (Control)BuildStateCell(serviceProvider)),
                };
                SetLocalized(stateColumn, DataGridColumn.HeaderProperty, "ColState", serviceProvider);
                previewGrid.Columns.Add(stateColumn);

                // This column sets no SortMemberPath, so clicking its header does not sort the
                // grid.
                var skipColumn = new DataGridTemplateColumn
                {
                    Width = new DataGridLength(70),
                    CellTemplate = new FuncDataTemplate<RevisionPreviewRowViewModel>((_, _) => (Control)BuildSkipCell(serviceProvider)),
                };
                SetLocalized(skipColumn, DataGridColumn.HeaderProperty, "Skip", serviceProvider);
                previewGrid.Columns.Add(skipColumn);

                root.Children.Add(previewGrid);

                // Footer
                var footerGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                };

                var countText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(countText, 0);
                countText.Classes.Add("muted");
                // The value is shown as its text form, so an ActionableCount of 3 appears as "3"
                // with no label around it.
                countText.Bind(TextBlock.TextProperty, new ReflectionBinding("ActionableCount"));
                footerGrid.Children.Add(countText);

                var buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                };
                Grid.SetColumn(buttons, 1);

                // IsCancel lets Escape trigger this button, and IsDefault on the run button lets
                // Enter trigger it. Both go through the commands bound from the view model.
                var cancelButton = new Button
                {
                    IsCancel = true,
                };
                SetLocalized(cancelButton, ContentControl.ContentProperty, "Cancel", serviceProvider);
                cancelButton.Bind(Button.CommandProperty, new ReflectionBinding("CancelCommand"));
                buttons.Children.Add(cancelButton);

                var runButton = new Button
                {
                    IsDefault = true,
                };
                SetLocalized(runButton, ContentControl.ContentProperty, "RebaseRun", serviceProvider);
                runButton.Bind(Button.CommandProperty, new ReflectionBinding("RebaseCommand"));
                runButton.Classes.Add("primary");
                buttons.Children.Add(runButton);

                footerGrid.Children.Add(buttons);

                var footerBorder = new Border
                {
                    Child = footerGrid,
                };
                // Row 3 is the last Auto row, which keeps the footer pinned below the preview
                // grid.
                Grid.SetRow(footerBorder, 3);
                footerBorder.Classes.Add("dialogFooter");
                root.Children.Add(footerBorder);

                return root;
            }

            /// <summary>
            /// Resolves a localization key through TrExtension the way a markup extension would be
            /// resolved, then applies the result to the given property.
            /// </summary>
            private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
            {
                var value = new TrExtension(key).ProvideValue(serviceProvider);
                // A binding result has to go through Bind, because SetValue would try to store the
                // binding object itself as the property value. Plain results, such as a fixed
                // string, are set once.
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
