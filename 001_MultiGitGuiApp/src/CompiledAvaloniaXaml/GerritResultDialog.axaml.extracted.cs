/*
 * Builds a read-only results dialog as an Avalonia control tree. The tree is a three-row grid: a
 * title bar, a scrollable body and a footer with a close button. The body holds a row of filter
 * buttons, a data grid of outcomes and a details panel for the selected outcome. All data and
 * commands come from reflection bindings resolved against the DataContext: FilteredOutcomes,
 * SelectedOutcome, SetFilterCommand and CloseDialogCommand. The shared builder context keeps a
 * parent stack, so every PushParent is matched by a PopParent before the enclosing element's
 * EndInit, letting markup extensions see the element currently being filled.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using MultiGitGui.Ui.Localization;

#pragma warning disable 1009, 1573, 1591, 8072, 219, 1718
#nullable disable
namespace CompiledAvaloniaXaml {
    public partial class AddWorktreeView {
        private partial class DialogBuildClosure2 {
            /// <summary>
            /// Returns the finished root Grid. The caller gets a fully initialised tree whose
            /// bindings resolve once a DataContext is assigned.
            /// </summary>
            public static unsafe object BuildOutcomeDialog(IServiceProvider prov) {
                var builder = CreateContext(prov);
                builder.IntermediateRoot = new Grid();
                var root = (Grid)builder.IntermediateRoot;
                ((ISupportInitialize)root).BeginInit();
                // Pushing the root first keeps the parent stack balanced with the final PopParent.
                // Bindings and localisation lookups made while children are built can then find
                // their enclosing element.
                builder.PushParent(root);
                root.Classes.Add("dialogPanel");
                root.Classes.Add("xlarge");
                // Rows are Auto, 1*, Auto, so title and footer take their natural height and the
                // body takes the rest. For example, in a 500-pixel dialog with a 40-pixel title
                // and 50-pixel footer, the body row gets 410.
                var rows = new RowDefinitions();
                rows.Capacity = 3;
                rows.Add(new RowDefinition(new GridLength(0d, GridUnitType.Auto)));
                rows.Add(new RowDefinition(new GridLength(1d, GridUnitType.Star)));
                rows.Add(new RowDefinition(new GridLength(0d, GridUnitType.Auto)));
                root.RowDefinitions = rows;

                var titleBorder = new Border();
                ((ISupportInitialize)titleBorder).BeginInit();
                root.Children.Add(titleBorder);
                // The child is attached to its parent before being pushed. Lookups made while
                // configuring it therefore already see it inside the tree.
                builder.PushParent(titleBorder);
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");
                var titleText = new TextBlock();
                ((ISupportInitialize)titleText).BeginInit();
                titleBorder.Child = titleText;
                builder.PushParent(titleText);
                // The same resource key feeds both the text and the tooltip. When
                // CharacterEllipsis cuts a long title, hovering still shows the whole string.
                SetLocalizedValue(builder, titleText, TextBlock.TextProperty, "GerritResultTitle");
                titleText.Classes.Add("heading");
                titleText.TextTrimming = TextTrimming.CharacterEllipsis;
                SetLocalizedValue(builder, titleText, ToolTip.TipProperty, "GerritResultTitle");
                builder.PopParent();
                ((ISupportInitialize)titleText).EndInit();
                builder.PopParent();
                ((ISupportInitialize)titleBorder).EndInit();

                // The scroll viewer in the star row lets the body overflow vertically instead of
                // stretching the dialog.
                var scrollViewer = new ScrollViewer();
                ((ISupportInitialize)scrollViewer).BeginInit();
                root.Children.Add(scrollViewer);
                builder.PushParent(scrollViewer);
                Grid.SetRow(scrollViewer, 1);
                var body = new StackPanel();
                ((ISupportInitialize)body).BeginInit();
                scrollViewer.Content = body;
                builder.PushParent(body);
                body.Classes.Add("dialogBody");

                // A WrapPanel lets the six filter buttons flow onto further lines when the dialog
                // is too narrow for one row.
                var filterRow = new WrapPanel();
                ((ISupportInitialize)filterRow).BeginInit();
                body.Children.Add(filterRow);
                builder.PushParent(filterRow);
                filterRow.Classes.Add("inlineRow");
                // Each button passes its second argument as the command parameter to
                // SetFilterCommand, which decides which outcomes appear in FilteredOutcomes.
                AddFilterButton(builder, filterRow, "GerritFilterAll", "All");
                AddFilterButton(builder, filterRow, "GerritFilterSuccess", "Succeeded");
                AddFilterButton(builder, filterRow, "SummarySkipped", "Skipped");
                AddFilterButton(builder, filterRow, "SummaryFailed", "Failed");
                AddFilterButton(builder, filterRow, "SummaryCanceled", "Canceled");
                AddFilterButton(builder, filterRow, "GerritFilterUncertain", "Uncertain");
                builder.PopParent();
                ((ISupportInitialize)filterRow).EndInit();

                // ItemsSource and SelectedItem are bound to the view model. Picking a row updates
                // SelectedOutcome, which drives the details panel below.
                var outcomesGrid = new DataGrid();
                ((ISupportInitialize)outcomesGrid).BeginInit();
                body.Children.Add(outcomesGrid);
                builder.PushParent(outcomesGrid);
                outcomesGrid.Bind(DataGrid.ItemsSourceProperty,
                    new ReflectionBindingExtension("FilteredOutcomes").ProvideValue(builder));
                outcomesGrid.Bind(DataGrid.SelectedItemProperty,
                    new ReflectionBindingExtension("SelectedOutcome").ProvideValue(builder));
                // Columns are declared by hand, so turning off auto-generation keeps the grid from
                // adding its own columns for every property of the item type.
                outcomesGrid.AutoGenerateColumns = false;
                // The 250-pixel cap keeps a long list from pushing the details panel far down the
                // scrollable body.
                outcomesGrid.MaxHeight = 250d;
                outcomesGrid.IsReadOnly = true;
                // Column widths are strings parsed by DataGridLengthConverter, so "60" becomes a
                // fixed 60-pixel width.
                AddTextColumn(builder, outcomesGrid, "GerritColNumber", "Number", "60");
                AddTextColumn(builder, outcomesGrid, "GerritColSubject", "Subject", "200");
                AddTextColumn(builder, outcomesGrid, "ColKind", "Kind", "90");
                AddTextColumn(builder, outcomesGrid, "GerritOutcomeMessage", "Message", "160");
                AddTextColumn(builder, outcomesGrid, "GerritOutcomeDetail", "Detail", "160");

                // A template column is used because the cell needs a control rather than plain
                // text.
                var openColumn = new DataGridTemplateColumn();
                builder.PushParent(openColumn);
                SetLocalizedValue(builder, openColumn, DataGridColumn.HeaderProperty, "GerritOpenInBrowser");
                openColumn.Width = (DataGridLength)new DataGridLengthConverter().ConvertFrom(builder, CultureInfo.InvariantCulture, "70");
                var openTemplate = new DataTemplate();
                builder.PushParent(openTemplate);
                // The cell content is built lazily by Build_19 each time a cell is realised, not
                // once here.
                openTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_19, builder);
                builder.PopParent();
                openColumn.CellTemplate = openTemplate;
                builder.PopParent();
                // The column is added only after its template is complete and the parent stack has
                // been popped back to the grid.
                outcomesGrid.Columns.Add(openColumn);
                builder.PopParent();
                ((ISupportInitialize)outcomesGrid).EndInit();

                var details = new StackPanel();
                ((ISupportInitialize)details).BeginInit();
                body.Children.Add(details);
                builder.PushParent(details);
                // IsNotNull turns the selection into a bool, so the panel is hidden while no
                // outcome is selected.
                details.Bind(Visual.IsVisibleProperty,
                    new ReflectionBindingExtension("SelectedOutcome")
                    {
                        Converter = ObjectConverters.IsNotNull,
                    }.ProvideValue(builder));
                details.Spacing = 6d;
                // The two paths reach through SelectedOutcome, so these texts change with the grid
                // selection.
                AddMutedText(builder, details, "SelectedOutcome.Message");
                AddMutedText(builder, details, "SelectedOutcome.Detail");

                var reviewers = new ItemsControl();
                ((ISupportInitialize)reviewers).BeginInit();
                details.Children.Add(reviewers);
                builder.PushParent(reviewers);
                reviewers.Bind(ItemsControl.ItemsSourceProperty,
                    new ReflectionBindingExtension("SelectedOutcome.ReviewerOutcomes").ProvideValue(builder));
                // Marking the list as a shared-size scope makes grids with a SharedSizeGroup
                // inside the item templates line up their column widths across all reviewer rows.
                Grid.SetIsSharedSizeScope(reviewers, true);
                var reviewerTemplate = new DataTemplate();
                builder.PushParent(reviewerTemplate);
                // Each reviewer item is rendered by the control Build_20 produces on demand.
                reviewerTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_20, builder);
                builder.PopParent();
                reviewers.ItemTemplate = reviewerTemplate;
                builder.PopParent();
                ((ISupportInitialize)reviewers).EndInit();
                builder.PopParent();
                ((ISupportInitialize)details).EndInit();
                builder.PopParent();
                ((ISupportInitialize)body).EndInit();
                builder.PopParent();
                ((ISupportInitialize)scrollViewer).EndInit();

                var footer = new Border();
                ((ISupportInitialize)footer).BeginInit();
                root.Children.Add(footer);
                builder.PushParent(footer);
                Grid.SetRow(footer, 2);
                footer.Classes.Add("dialogFooter");
                var closeButton = new Button();
                ((ISupportInitialize)closeButton).BeginInit();
                footer.Child = closeButton;
                builder.PushParent(closeButton);
                SetLocalizedValue(builder, closeButton, ContentControl.ContentProperty, "Close");
                closeButton.Bind(Button.CommandProperty,
                    new ReflectionBindingExtension("CloseDialogCommand").ProvideValue(builder));
                // With both IsCancel and IsDefault set, Escape and Enter each trigger
                // CloseDialogCommand.
                closeButton.IsCancel = true;
                closeButton.IsDefault = true;
                closeButton.HorizontalAlignment = HorizontalAlignment.Right;
                closeButton.Classes.Add("primary");
                builder.PopParent();
                ((ISupportInitialize)closeButton).EndInit();
                builder.PopParent();
                ((ISupportInitialize)footer).EndInit();
                // This final pop matches the initial push of the root and leaves the builder's
                // parent stack as it was found.
                builder.PopParent();
                ((ISupportInitialize)root).EndInit();
                return root;
            }

            /// <summary>
            /// Builds one filter button inside the given panel. Its content is a localised text,
            /// and its Command binding resolves through the builder's parent stack, so the pop
            /// comes only after the binding is made.
            /// </summary>
            private static void AddFilterButton(XamlIlContext.Context<ResourceDictionary> builder, Panel panel, string textKey, string filter) {
                var button = new Button();
                ((ISupportInitialize)button).BeginInit();
                panel.Children.Add(button);
                builder.PushParent(button);
                SetLocalizedValue(builder, button, ContentControl.ContentProperty, textKey);
                button.Bind(Button.CommandProperty,
                    new ReflectionBindingExtension("SetFilterCommand").ProvideValue(builder));
                button.CommandParameter = filter;
                // A right margin of 8 and a bottom margin of 4 space the buttons apart and
                // separate wrapped lines.
                button.Margin = new Thickness(0d, 0d, 8d, 4d);
                builder.PopParent();
                ((ISupportInitialize)button).EndInit();
            }

            /// <summary>
            /// Builds one text column bound by reflection to a property path on each row item. The
            /// header is localised from headerKey and the width string is parsed with the invariant
            /// culture, so the result does not depend on the user's locale.
            /// </summary>
            private static void AddTextColumn(XamlIlContext.Context<ResourceDictionary> builder, DataGrid grid, string headerKey, string path, string width) {
                var column = new DataGridTextColumn();
                builder.PushParent(column);
                SetLocalizedValue(builder, column, DataGridColumn.HeaderProperty, headerKey);
                column.Binding = new ReflectionBindingExtension(path).ProvideValue(builder);
                // Parsing with the invariant culture keeps numeric widths readable regardless of
                // the current locale's decimal separator.
                column.Width = (DataGridLength)new DataGridLengthConverter().ConvertFrom(builder, CultureInfo.InvariantCulture, width);
                builder.PopParent();
                grid.Columns.Add(column);
            }

            /// <summary>
            /// Adds a wrapping, "muted"-styled TextBlock whose text is bound to the given path.
            /// Long messages wrap rather than widen the dialog.
            /// </summary>
            private static void AddMutedText(XamlIlContext.Context<ResourceDictionary> builder, Panel panel, string path) {
                var text = new TextBlock();
                ((ISupportInitialize)text).BeginInit();
                panel.Children.Add(text);
                builder.PushParent(text);
                text.Bind(TextBlock.TextProperty,
                    new ReflectionBindingExtension(path).ProvideValue(builder));
                text.TextWrapping = TextWrapping.Wrap;
                text.Classes.Add("muted");
                builder.PopParent();
                ((ISupportInitialize)text).EndInit();
            }

            /// <summary>
            /// Resolves a localisation key through TrExtension and applies it to one property of
            /// the target. If the extension yields a binding, the value is bound so it can update
            /// later; otherwise it is set once.
            /// </summary>
            private static void SetLocalizedValue(XamlIlContext.Context<ResourceDictionary> builder, AvaloniaObject target, AvaloniaProperty property, string key) {
                // The extension reads the target property from the context while providing its
                // value, so it is set just for this call.
                builder.ProvideTargetProperty = property;
                var value = new TrExtension(key).ProvideValue(builder);
                // Clearing it afterwards stops the next ProvideValue call on the shared builder
                // from seeing a stale target property.
                builder.ProvideTargetProperty = null;
                // A binding result must go through Bind; passing a BindingBase to SetValue would
                // store the binding object itself as the property value.
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
