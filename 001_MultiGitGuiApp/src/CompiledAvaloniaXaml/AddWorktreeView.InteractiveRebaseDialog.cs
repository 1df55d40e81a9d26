using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using MultiGitGui.App.Converters;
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
            /// Returns the root Grid. The provider is kept as context and handed to every
            /// ApplyTranslation call and to the row templates, so all localised texts and cell
            /// builders get the same provider.
            /// </summary>
            public static object BuildDialogTree(IServiceProvider serviceProvider)
            {
                var context = serviceProvider;
                var root = new Grid();
                root.Classes.Add("dialogPanel");
                root.Classes.Add("xlarge");
                root.RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto");

                // Title
                var titleBorder = new Border();
                root.Children.Add(titleBorder);
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");
                var titleText = new TextBlock();
                titleBorder.Child = titleText;
                ApplyTranslation(context, titleText, TextBlock.TextProperty, "InteractiveRebaseTitle");
                titleText.Classes.Add("heading");

                // Upstream, messages and options
                var body = new StackPanel();
                root.Children.Add(body);
                Grid.SetRow(body, 1);
                body.Classes.Add("dialogBody");

                var repositoryText = new TextBlock();
                body.Children.Add(repositoryText);
                // ReflectionBinding looks up RepositoryName by name on the data context at
                // runtime, so a wrong path is not caught at compile time and the text simply stays
                // empty.
                repositoryText.Bind(TextBlock.TextProperty, new ReflectionBinding("RepositoryName"));
                repositoryText.Classes.Add("muted");

                var upstreamLabel = new TextBlock();
                body.Children.Add(upstreamLabel);
                ApplyTranslation(context, upstreamLabel, TextBlock.TextProperty, "InteractiveRebaseUpstream");
                upstreamLabel.Classes.Add("fieldLabel");
                // A local value outranks style setters, so any margin the fieldLabel class sets is
                // replaced with zero here; the preview label below does the same.
                upstreamLabel.Margin = new Thickness(0, 0, 0, 0);

                var upstreamGrid = new Grid();
                body.Children.Add(upstreamGrid);
                // The star column lets the upstream box take all the width left after the
                // Auto-sized load button.
                upstreamGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");

                var upstreamBox = new TextBox();
                upstreamGrid.Children.Add(upstreamBox);
                Grid.SetColumn(upstreamBox, 0);
                upstreamBox.Bind(TextBox.TextProperty, new ReflectionBinding("Upstream"));
                upstreamBox.Classes.Add("monoEditor");
                // Keeps the upstream entry to a single line, so Enter is not turned into a line
                // break in the ref text.
                upstreamBox.AcceptsReturn = false;

                var loadButton = new Button();
                upstreamGrid.Children.Add(loadButton);
                Grid.SetColumn(loadButton, 1);
                ApplyTranslation(context, loadButton, ContentControl.ContentProperty, "InteractiveRebaseLoad");
                // No CommandParameter is set, so LoadCommitsCommand has to read the upstream from
                // its own state, which the box above writes through its Upstream binding
                // (TextBox.Text binds two-way by default).
                loadButton.Bind(Button.CommandProperty, new ReflectionBinding("LoadCommitsCommand"));
                loadButton.Margin = new Thickness(6, 0, 0, 0);

                var errorText = new TextBlock();
                body.Children.Add(errorText);
                errorText.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
                errorText.Classes.Add("failure");
                errorText.TextWrapping = TextWrapping.Wrap;
                // Both the text and the visibility come from Error, the visibility through
                // AppConverters.IsNotEmptyString, so what shows and whether it shows follow the
                // same property.
                errorText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Error") { Converter = AppConverters.IsNotEmptyString });

                var noticeText = new TextBlock();
                body.Children.Add(noticeText);
                noticeText.Bind(TextBlock.TextProperty, new ReflectionBinding("Notice"));
                noticeText.Classes.Add("muted");
                noticeText.TextWrapping = TextWrapping.Wrap;
                // Same pattern as the error line, driven by Notice and shown in the muted style.
                noticeText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Notice") { Converter = AppConverters.IsNotEmptyString });

                var publishedWarning = new ContinuousCornerBorder();
                body.Children.Add(publishedWarning);
                publishedWarning.Classes.Add("dialogWarning");
                // IsVisible is bound straight to IsPublished with no converter, so that property
                // has to supply a bool.
                publishedWarning.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPublished"));
                var publishedText = new TextBlock();
                publishedWarning.Child = publishedText;
                ApplyTranslation(context, publishedText, TextBlock.TextProperty, "InteractiveRebasePublishedConfirm");
                publishedText.TextWrapping = TextWrapping.Wrap;

                var dirtyWarning = new ContinuousCornerBorder();
                body.Children.Add(dirtyWarning);
                dirtyWarning.Classes.Add("dialogWarning");
                // Same layout as the published warning, driven by ShowDirtyWarning instead.
                dirtyWarning.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowDirtyWarning"));
                var dirtyText = new TextBlock();
                dirtyWarning.Child = dirtyText;
                ApplyTranslation(context, dirtyText, TextBlock.TextProperty, "InteractiveRebaseDirtyNeedsAutostash");
                dirtyText.TextWrapping = TextWrapping.Wrap;

                var optionsPanel = new StackPanel();
                body.Children.Add(optionsPanel);
                optionsPanel.Orientation = Orientation.Horizontal;
                optionsPanel.Spacing = 12;

                var autosquashCheck = new CheckBox();
                optionsPanel.Children.Add(autosquashCheck);
                ApplyTranslation(context, autosquashCheck, ContentControl.ContentProperty, "InteractiveRebaseAutosquash");
                // ToggleButton.IsChecked binds two-way by default, so ticking any of these three
                // boxes writes the flag back without setting a Mode.
                autosquashCheck.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("Autosquash"));

                var mergesCheck = new CheckBox();
                optionsPanel.Children.Add(mergesCheck);
                ApplyTranslation(context, mergesCheck, ContentControl.ContentProperty, "InteractiveRebaseMerges");
                mergesCheck.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("RebaseMerges"));

                var autostashCheck = new CheckBox();
                optionsPanel.Children.Add(autostashCheck);
                ApplyTranslation(context, autostashCheck, ContentControl.ContentProperty, "InteractiveRebaseAutostash");
                autostashCheck.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("Autostash"));

                var spinner = new LoadingSpinner();
                optionsPanel.Children.Add(spinner);
                spinner.Width = 14;
                spinner.Height = 14;
                spinner.StrokeThickness = 2;
                // GetResourceObservable yields the MggAccentBrush resource and pushes a new value
                // whenever that resource is replaced, so the spinner colour follows it.
                spinner.Bind(LoadingSpinner.BrushProperty, spinner.GetResourceObservable("MggAccentBrush"));
                spinner.Bind(LoadingSpinner.IsActiveProperty, new ReflectionBinding("IsBusy"));
                // IsBusy drives both the animation and the visibility, so the spinner is never
                // shown frozen or kept animating while hidden.
                spinner.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));
                spinner.VerticalAlignment = VerticalAlignment.Center;

                // Todo list with move buttons
                var listGrid = new Grid();
                root.Children.Add(listGrid);
                Grid.SetRow(listGrid, 2);
                listGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
                // The left and right margins of 14 match the preview panel below, keeping both
                // blocks aligned.
                listGrid.Margin = new Thickness(14, 0, 14, 0);

                var todoGrid = new DataGrid();
                listGrid.Children.Add(todoGrid);
                // Rows must be InteractiveRebaseTodoRowViewModel instances, because the typed cell
                // templates from CreateRowTemplate only match that type.
                todoGrid.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("Items"));
                // SelectedItem is the only link between the grid and the move buttons, whose
                // commands take no parameter.
                todoGrid.Bind(DataGrid.SelectedItemProperty, new ReflectionBinding("SelectedItem"));
                // Columns are not generated from row properties; only the four template columns
                // added below appear.
                todoGrid.AutoGenerateColumns = false;
                todoGrid.CanUserResizeColumns = true;
                todoGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
                todoGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
                todoGrid.RowHeight = 36;
                // RowHeight 36 with MinHeight 160 keeps a few rows visible even when row 2 gets
                // little height.
                todoGrid.MinHeight = 160;

                var actionColumn = new DataGridTemplateColumn();
                ApplyTranslation(context, actionColumn, DataGridColumn.HeaderProperty, "InteractiveRebaseAction");
                // Fixed widths are action 110, commit 90 and new message 200, 400 in all; the star
                // message column gets the rest but not below 120, so the grid needs at least 520
                // before its columns run out of room.
                actionColumn.Width = new DataGridLength(110);
                // The template ignores both the row item and the name scope it is given; the row
                // reaches the cell only as its DataContext, which is what the cell bindings read.
                actionColumn.CellTemplate = CreateRowTemplate(context, BuildTodoActionCell);
                todoGrid.Columns.Add(actionColumn);

                var commitColumn = new DataGridTemplateColumn();
                ApplyTranslation(context, commitColumn, DataGridColumn.HeaderProperty, "ColCommit");
                commitColumn.Width = new DataGridLength(90);
                commitColumn.CellTemplate = CreateRowTemplate(context, BuildTodoCommitCell);
                todoGrid.Columns.Add(commitColumn);

                var messageColumn = new DataGridTemplateColumn();
                ApplyTranslation(context, messageColumn, DataGridColumn.HeaderProperty, "ColMessage");
                messageColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                messageColumn.MinWidth = 120;
                messageColumn.CellTemplate = CreateRowTemplate(context, BuildTodoMessageCell);
                todoGrid.Columns.Add(messageColumn);

                var newMessageColumn = new DataGridTemplateColumn();
                ApplyTranslation(context, newMessageColumn, DataGridColumn.HeaderProperty, "InteractiveRebaseNewMessage");
                newMessageColumn.Width = new DataGridLength(200);
                newMessageColumn.CellTemplate = CreateRowTemplate(context, BuildTodoNewMessageCell);
                todoGrid.Columns.Add(newMessageColumn);

                var movePanel = new StackPanel();
                listGrid.Children.Add(movePanel);
                Grid.SetColumn(movePanel, 1);
                movePanel.Spacing = 6;
                movePanel.Margin = new Thickness(8, 0, 0, 0);
                // Aligned to the top so the buttons sit beside the first rows and the panel keeps
                // its natural height.
                movePanel.VerticalAlignment = VerticalAlignment.Top;

                var moveUpButton = new Button();
                movePanel.Children.Add(moveUpButton);
                ApplyTranslation(context, moveUpButton, ContentControl.ContentProperty, "InteractiveRebaseMoveUp");
                moveUpButton.Bind(Button.CommandProperty, new ReflectionBinding("MoveUpCommand"));

                var moveDownButton = new Button();
                movePanel.Children.Add(moveDownButton);
                ApplyTranslation(context, moveDownButton, ContentControl.ContentProperty, "InteractiveRebaseMoveDown");
                moveDownButton.Bind(Button.CommandProperty, new ReflectionBinding("MoveDownCommand"));

                // Todo preview
                var previewPanel = new StackPanel();
                root.Children.Add(previewPanel);
                Grid.SetRow(previewPanel, 3);
                previewPanel.Classes.Add("dialogBody");
                previewPanel.Margin = new Thickness(14, 8, 14, 0);

                var previewLabel = new TextBlock();
                previewPanel.Children.Add(previewLabel);
                ApplyTranslation(context, previewLabel, TextBlock.TextProperty, "InteractiveRebaseTodoPreview");
                previewLabel.Classes.Add("fieldLabel");
                previewLabel.Margin = new Thickness(0, 0, 0, 0);

                var previewScroller = new ScrollViewer();
                previewPanel.Children.Add(previewScroller);
                previewScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                previewScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                previewScroller.MaxHeight = 120;

                var previewBox = new TextBox();
                previewScroller.Content = previewBox;
                previewBox.Bind(TextBox.TextProperty, new ReflectionBinding("TodoPreview"));
                previewBox.Classes.Add("monoEditor");
                previewBox.IsReadOnly = true;
                previewBox.AcceptsReturn = true;
                previewBox.TextWrapping = TextWrapping.NoWrap;
                previewBox.MinHeight = 80;

                // Footer
                var footer = new Border();
                root.Children.Add(footer);
                Grid.SetRow(footer, 4);
                footer.Classes.Add("dialogFooter");

                var footerPanel = new StackPanel();
                footer.Child = footerPanel;
                footerPanel.Orientation = Orientation.Horizontal;
                footerPanel.Spacing = 8;
                footerPanel.HorizontalAlignment = HorizontalAlignment.Right;

                var cancelButton = new Button();
                footerPanel.Children.Add(cancelButton);
                ApplyTranslation(context, cancelButton, ContentControl.ContentProperty, "Cancel");
                cancelButton.Bind(Button.CommandProperty, new ReflectionBinding("CancelCommand"));
                // IsCancel lets Escape press this button and IsDefault below lets Enter press Run,
                // unless the focused control handles the key itself.
                cancelButton.IsCancel = true;

                var runButton = new Button();
                footerPanel.Children.Add(runButton);
                ApplyTranslation(context, runButton, ContentControl.ContentProperty, "InteractiveRebaseRun");
                runButton.Bind(Button.CommandProperty, new ReflectionBinding("AcceptCommand"));
                runButton.IsDefault = true;
                runButton.Classes.Add("primary");

                // The caller gets the bare Grid and has to set its DataContext for any binding
                // above to resolve.
                return root;
            }

            /// <summary>
            /// Only reorders the arguments: the provider moves from first to last for the overload
            /// that takes it there.
            /// </summary>
            private static void ApplyTranslation(IServiceProvider context, AvaloniaObject target, AvaloniaProperty property, string key)
                => ApplyTranslation(target, property, key, context);

            /// <summary>A row cell template: each cell gets a fresh control from build.</summary>
            private static IDataTemplate CreateRowTemplate(IServiceProvider context, Func<IServiceProvider, object> build)
                => new FuncDataTemplate<InteractiveRebaseTodoRowViewModel>((_, _) => (Control)build(context));

            /// <summary>The action picker (pick, reword, edit, squash, fixup, drop).</summary>
            private static object BuildTodoActionCell(IServiceProvider serviceProvider)
            {
                // Stretches across the 110 pixel action column with a 4 pixel gap on each side.
                var action = new ComboBox { Margin = new Thickness(4, 0), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
                // Choices come from each row's own ActionChoices, not from a shared list on the
                // dialog.
                action.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ActionChoices"));
                // TwoWay is set explicitly, so a new pick in the list is written back to the row's
                // SelectedAction.
                action.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("SelectedAction") { Mode = BindingMode.TwoWay });
                return action;
            }

            /// <summary>
            /// The commit cell shows ShortId with the mono style class; the message cell below
            /// shows Summary without it.
            /// </summary>
            private static object BuildTodoCommitCell(IServiceProvider serviceProvider) => RowText("ShortId", mono: true);

            private static object BuildTodoMessageCell(IServiceProvider serviceProvider) => RowText("Summary", mono: false);

            /// <summary>The new message, editable only for reword and squash.</summary>
            private static object BuildTodoNewMessageCell(IServiceProvider serviceProvider)
            {
                // AcceptsReturn allows line breaks in the new message, while NoWrap stops long
                // lines from wrapping inside the 200 pixel column.
                var message = new TextBox { Margin = new Thickness(4, 2), AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
                message.Bind(TextBox.TextProperty, new ReflectionBinding("NewMessage") { Mode = BindingMode.TwoWay });
                // IsEnabled follows the row's NeedsNewMessage, so for other actions the box stays
                // visible but disabled and its text is left as it was.
                message.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new ReflectionBinding("NeedsNewMessage"));
                return message;
            }

            /// <summary>
            /// Builds a text cell for the given row property; the same path feeds the tooltip, so
            /// text cut off by the ellipsis can still be read in full on hover.
            /// </summary>
            private static Control RowText(string path, bool mono)
            {
                var text = new TextBlock { Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                // Only the commit id cell passes mono as true.
                if (mono)
                    text.Classes.Add("mono");
                text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
                text.Bind(ToolTip.TipProperty, new ReflectionBinding(path));
                return text;
            }
        }
    }
}
