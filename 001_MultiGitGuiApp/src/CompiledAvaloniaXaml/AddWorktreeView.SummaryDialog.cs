/*
 * Builds a summary dialog in code as a four-row Grid. The rows hold a title block, a notice shown
 * when no transaction was recorded, a results table above a resizable transcript pane, and a
 * footer with copy and close buttons. Data comes from named ReflectionBindings that resolve
 * against whatever DataContext the returned root ends up with. Localized text, brushes and the
 * transcript row template are looked up through the passed service provider. ApplyValue decides
 * whether each looked-up value is attached as a live binding or set once.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml {
    public partial class AddWorktreeView {

        private partial class DialogBuildClosure {

            /// <summary>
            /// Returns the root Grid typed as object. The same serviceProvider is handed to every
            /// markup-extension lookup and to each cell template, so all resource and translation
            /// lookups resolve in one context. No DataContext is set here, so every
            /// ReflectionBinding stays unresolved until the root receives one.
            /// </summary>
            public static object BuildView(IServiceProvider serviceProvider) {
                var root = new Grid();
                root.Classes.Add("dialogPanel");
                root.Classes.Add("large");
                // Auto rows size to their content, and the single star row takes what is left. For
                // example, in a 600-pixel-high dialog with a 60-pixel title, a 40-pixel notice and
                // a 50-pixel footer, the table and transcript row gets 450 pixels.
                root.RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto");

                // Title
                var titleBorder = new Border();
                root.Children.Add(titleBorder);
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");

                var titlePanel = new StackPanel();
                titleBorder.Child = titlePanel;
                titlePanel.Spacing = 2;

                var headerText = new TextBlock();
                titlePanel.Children.Add(headerText);
                headerText.Bind(TextBlock.TextProperty, new ReflectionBinding("Header"));
                headerText.Classes.Add("heading");
                headerText.TextTrimming = TextTrimming.CharacterEllipsis;
                // Header is bound a second time as the tooltip, so text cut off by the ellipsis
                // trimming can still be read in full.
                headerText.Bind(ToolTip.TipProperty, new ReflectionBinding("Header"));

                var countsText = new TextBlock();
                titlePanel.Children.Add(countsText);
                countsText.Bind(TextBlock.TextProperty, new ReflectionBinding("Counts"));
                countsText.Classes.Add("muted");
                countsText.Classes.Add("badge");
                countsText.TextTrimming = TextTrimming.CharacterEllipsis;
                countsText.Bind(ToolTip.TipProperty, new ReflectionBinding("Counts"));

                var durationText = new TextBlock();
                titlePanel.Children.Add(durationText);
                // Unlike the header and counts lines, the duration line sets no trimming and no
                // tooltip, so a long label is clipped by the panel instead.
                durationText.Bind(TextBlock.TextProperty, new ReflectionBinding("DurationLabel"));
                durationText.Classes.Add("muted");
                durationText.Classes.Add("badge");

                // Notice shown when no transaction was recorded
                var noticeBorder = new Border();
                root.Children.Add(noticeBorder);
                Grid.SetRow(noticeBorder, 1);
                noticeBorder.Padding = new Thickness(10, 10, 10, 10);
                // When ShowNoTransactionNotice is false, the border is left out of layout, so its
                // Auto row collapses to zero height and the content row grows to fill the space.
                noticeBorder.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowNoTransactionNotice"));
                // A dynamic resource is used so the fill follows later changes to the
                // MggRemovedFillBrush resource, such as a theme switch, rather than keeping the
                // value found at build time.
                noticeBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("MggRemovedFillBrush").ProvideValue(serviceProvider));

                var noticeText = new TextBlock();
                noticeBorder.Child = noticeText;
                // The translated text is passed through ApplyValue because the provided value may
                // be either a binding or a plain value.
                ApplyValue(noticeText, TextBlock.TextProperty, new TrExtension("SummaryNoTransaction").ProvideValue(serviceProvider));
                noticeText.TextWrapping = TextWrapping.Wrap;

                // Results table and transcript
                var contentGrid = new Grid();
                root.Children.Add(contentGrid);
                Grid.SetRow(contentGrid, 2);
                // The table and the transcript start with equal halves of the row, and the Auto
                // middle row holds only the 4-pixel splitter.
                contentGrid.RowDefinitions = new RowDefinitions("*,Auto,*");

                var dataGrid = new DataGrid();
                contentGrid.Children.Add(dataGrid);
                Grid.SetRow(dataGrid, 0);
                dataGrid.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("Rows"));
                dataGrid.Bind(DataGrid.SelectedItemProperty, new ReflectionBinding("SelectedRow"));
                // With auto-generation off, only the five columns added below appear, whatever
                // properties the row objects expose.
                dataGrid.AutoGenerateColumns = false;
                dataGrid.IsReadOnly = true;
                dataGrid.CanUserResizeColumns = true;
                dataGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
                dataGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
                dataGrid.RowHeight = 26;

                var repositoryColumn = new DataGridTemplateColumn();
                ApplyValue(repositoryColumn, DataGridColumn.HeaderProperty, new TrExtension("ColRepository").ProvideValue(serviceProvider));
                repositoryColumn.Width = new DataGridLength(180);
                // A template column has no binding of its own, so SortMemberPath supplies the
                // property the grid sorts by. The state column sets none, so the grid has no path
                // to sort it by.
                repositoryColumn.SortMemberPath = "RepositoryName";
                // Both template arguments are ignored. Each cell gets a new control from Build_14
                // built with the same serviceProvider, and its DataContext comes from the row it
                // is shown in.
                repositoryColumn.CellTemplate = new FuncDataTemplate<SummaryRowViewModel>((_, _) => (Control)Build_14(serviceProvider));
                dataGrid.Columns.Add(repositoryColumn);

                var stateColumn = new DataGridTemplateColumn();
                ApplyValue(stateColumn, DataGridColumn.HeaderProperty, new TrExtension("ColState").ProvideValue(serviceProvider));
                stateColumn.Width = new DataGridLength(140);
                stateColumn.CellTemplate = new FuncDataTemplate<SummaryRowViewModel>((_, _) => (Control)Build_15(serviceProvider));
                dataGrid.Columns.Add(stateColumn);

                var messageColumn = new DataGridTemplateColumn();
                ApplyValue(messageColumn, DataGridColumn.HeaderProperty, new TrExtension("ColMessage").ProvideValue(serviceProvider));
                // The star width takes whatever remains after the fixed columns. Those are 180 +
                // 140 + 240 + 80 = 640 pixels, so a 1000-pixel grid leaves about 360 pixels for
                // messages.
                messageColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                messageColumn.SortMemberPath = "Message";
                messageColumn.CellTemplate = new FuncDataTemplate<SummaryRowViewModel>((_, _) => (Control)Build_16(serviceProvider));
                dataGrid.Columns.Add(messageColumn);

                var notesColumn = new DataGridTemplateColumn();
                ApplyValue(notesColumn, DataGridColumn.HeaderProperty, new TrExtension("ColNotes").ProvideValue(serviceProvider));
                notesColumn.Width = new DataGridLength(240);
                notesColumn.SortMemberPath = "RecoveryHint";
                notesColumn.CellTemplate = new FuncDataTemplate<SummaryRowViewModel>((_, _) => (Control)Build_17(serviceProvider));
                dataGrid.Columns.Add(notesColumn);

                var exitCodeColumn = new DataGridTextColumn();
                ApplyValue(exitCodeColumn, DataGridColumn.HeaderProperty, new TrExtension("OutputExitCode").ProvideValue(serviceProvider));
                exitCodeColumn.Width = new DataGridLength(80);
                // As a text column, this one displays ExitCode directly through its binding
                // instead of a cell template.
                exitCodeColumn.Binding = new ReflectionBinding("ExitCode");
                dataGrid.Columns.Add(exitCodeColumn);

                var splitter = new GridSplitter();
                contentGrid.Children.Add(splitter);
                Grid.SetRow(splitter, 1);
                // Dragging the splitter moves height between the two star rows on either side of
                // it. Stretch alignment makes the handle span the full width.
                splitter.ResizeDirection = GridResizeDirection.Rows;
                splitter.Height = 4;
                splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                splitter.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("MggBorderBrush").ProvideValue(serviceProvider));

                var transcriptBorder = new Border();
                contentGrid.Children.Add(transcriptBorder);
                Grid.SetRow(transcriptBorder, 2);
                transcriptBorder.Padding = new Thickness(10, 6, 6, 0);

                // The toolbar and the omitted-entries notice are docked to the top in that order,
                // so the notice sits below the toolbar. The children added after them share the
                // remaining space.
                var transcriptDock = new DockPanel();
                transcriptBorder.Child = transcriptDock;

                var transcriptToolbar = new StackPanel();
                transcriptDock.Children.Add(transcriptToolbar);
                DockPanel.SetDock(transcriptToolbar, Dock.Top);
                transcriptToolbar.Orientation = Orientation.Horizontal;
                transcriptToolbar.Spacing = 8;
                transcriptToolbar.Margin = new Thickness(0, 0, 0, 4);

                var transcriptHeader = new TextBlock();
                transcriptToolbar.Children.Add(transcriptHeader);
                transcriptHeader.Bind(TextBlock.TextProperty, new ReflectionBinding("TranscriptHeader"));
                transcriptHeader.Classes.Add("fieldLabel");
                transcriptHeader.VerticalAlignment = VerticalAlignment.Center;
                transcriptHeader.TextTrimming = TextTrimming.CharacterEllipsis;

                var openInOutputButton = new Button();
                transcriptToolbar.Children.Add(openInOutputButton);
                openInOutputButton.Classes.Add("toolbar");
                ApplyValue(openInOutputButton, ContentControl.ContentProperty, new TrExtension("SummaryOpenInOutputPanel").ProvideValue(serviceProvider));
                openInOutputButton.Bind(Button.CommandProperty, new ReflectionBinding("OpenInOutputPanelCommand"));
                // The tooltip uses the same translation key as the button content, so it repeats
                // the visible label.
                ApplyValue(openInOutputButton, ToolTip.TipProperty, new TrExtension("SummaryOpenInOutputPanel").ProvideValue(serviceProvider));

                var copyTranscriptButton = new Button();
                transcriptToolbar.Children.Add(copyTranscriptButton);
                copyTranscriptButton.Classes.Add("toolbar");
                ApplyValue(copyTranscriptButton, ContentControl.ContentProperty, new TrExtension("OutputCopy").ProvideValue(serviceProvider));
                copyTranscriptButton.Bind(Button.CommandProperty, new ReflectionBinding("CopyTranscriptCommand"));

                var earlierOmittedText = new TextBlock();
                transcriptDock.Children.Add(earlierOmittedText);
                DockPanel.SetDock(earlierOmittedText, Dock.Top);
                // The text is fixed by translation, and only its visibility depends on data.
                ApplyValue(earlierOmittedText, TextBlock.TextProperty, new TrExtension("SummaryEarlierOmitted").ProvideValue(serviceProvider));
                earlierOmittedText.Classes.Add("muted");
                earlierOmittedText.Margin = new Thickness(0, 0, 0, 4);
                earlierOmittedText.TextWrapping = TextWrapping.Wrap;
                // This notice takes up no space unless ShowEarlierOmittedNotice is true.
                earlierOmittedText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowEarlierOmittedNotice"));

                var notePanel = new StackPanel();
                transcriptDock.Children.Add(notePanel);
                // The note panel is shown only while ShowNoGitCommandNote is true. It is capped at
                // 520 pixels and centered, so wrapped note text stays narrow in a wide dialog.
                notePanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowNoGitCommandNote"));
                notePanel.Spacing = 6;
                notePanel.MaxWidth = 520;
                notePanel.HorizontalAlignment = HorizontalAlignment.Center;
                notePanel.VerticalAlignment = VerticalAlignment.Center;

                var noteMessageText = new TextBlock();
                notePanel.Children.Add(noteMessageText);
                noteMessageText.Bind(TextBlock.TextProperty, new ReflectionBinding("NoteMessage"));
                noteMessageText.TextWrapping = TextWrapping.Wrap;
                noteMessageText.Classes.Add("heading");

                var noteRecoveryText = new TextBlock();
                notePanel.Children.Add(noteRecoveryText);
                noteRecoveryText.Bind(TextBlock.TextProperty, new ReflectionBinding("NoteRecoveryHint"));
                noteRecoveryText.TextWrapping = TextWrapping.Wrap;
                noteRecoveryText.Classes.Add("muted");

                var noGitCommandText = new TextBlock();
                notePanel.Children.Add(noGitCommandText);
                // Below the bound message and hint, this fixed translated line adds a general
                // statement that is the same for every note.
                ApplyValue(noGitCommandText, TextBlock.TextProperty, new TrExtension("SummaryNoGitCommand").ProvideValue(serviceProvider));
                noGitCommandText.Classes.Add("muted");
                noGitCommandText.TextWrapping = TextWrapping.Wrap;
                noGitCommandText.HorizontalAlignment = HorizontalAlignment.Center;

                var transcriptList = new ListBox();
                transcriptDock.Children.Add(transcriptList);
                // The list shows TranscriptEntries. SelectedEntry is bound alongside it, so the
                // view model can read the highlighted entry or change it.
                transcriptList.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("TranscriptEntries"));
                transcriptList.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("SelectedEntry"));
                transcriptList.Classes.Add("code");
                // A transparent background and zero border let the list blend into the surrounding
                // transcript border, whose padding gives the spacing.
                transcriptList.Background = new ImmutableSolidColorBrush(Colors.Transparent);
                transcriptList.BorderThickness = new Thickness(0, 0, 0, 0);
                // A static resource is resolved once, when the view is built, so later changes to
                // OutputEntryRowTemplate do not reach this list. It also fails at build time if
                // the key cannot be found.
                ApplyValue(transcriptList, ItemsControl.ItemTemplateProperty, new StaticResourceExtension("OutputEntryRowTemplate").ProvideValue(serviceProvider));

                // Footer
                var footerBorder = new Border();
                root.Children.Add(footerBorder);
                Grid.SetRow(footerBorder, 3);
                footerBorder.Classes.Add("dialogFooter");

                var footerPanel = new StackPanel();
                footerBorder.Child = footerPanel;
                footerPanel.Orientation = Orientation.Horizontal;
                footerPanel.Spacing = 8;
                // Right alignment keeps both footer buttons at the dialog's trailing edge, with 8
                // pixels between them.
                footerPanel.HorizontalAlignment = HorizontalAlignment.Right;

                var copyTableButton = new Button();
                footerPanel.Children.Add(copyTableButton);
                ApplyValue(copyTableButton, ContentControl.ContentProperty, new TrExtension("SummaryCopyTable").ProvideValue(serviceProvider));
                copyTableButton.Bind(Button.CommandProperty, new ReflectionBinding("CopySummaryCommand"));

                var closeButton = new Button();
                footerPanel.Children.Add(closeButton);
                ApplyValue(closeButton, ContentControl.ContentProperty, new TrExtension("Close").ProvideValue(serviceProvider));
                // Although labelled with the Close translation, the button runs AcceptCommand.
                // IsDefault lets the Enter key trigger it while focus is inside the dialog.
                closeButton.Bind(Button.CommandProperty, new ReflectionBinding("AcceptCommand"));
                closeButton.IsDefault = true;
                closeButton.Classes.Add("primary");

                return root;
            }

            /// <summary>
            /// A BindingBase result is attached with Bind, so the property keeps tracking its
            /// source, such as a translation that can change. Any other result, including null, is
            /// stored once with SetValue and never updates.
            /// </summary>
            private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value) {
                if (value is BindingBase binding) {
                    target.Bind(property, binding);
                } else {
                    target.SetValue(property, value);
                }
            }
        }
    }
}
