/*
 * Builds the Gerrit batch review dialog in code as a three-row grid: a title, a body with the
 * comment box, label choices and a preview table, and a Cancel/Confirm footer. Every data binding
 * is a ReflectionBinding, so paths such as Message, LabelSelections and Preview.Changes resolve at
 * runtime against whatever DataContext the returned tree inherits. Fixed captions go through
 * ApplyTranslation, which binds or sets each localized value by key. The preview table's columns
 * come from CreateColumn.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using MultiGitGui.App.ViewModels.Dialogs.Gerrit;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml
{
    public partial class AddWorktreeView
    {
        private partial class DialogBuildClosure2
        {
            public static object BuildDialog2(IServiceProvider serviceProvider)
            {
                // The Auto,*,Auto rows let the title and footer size to their content while the
                // body takes the remaining height. The local MaxHeight outranks any style setter
                // from the dialogPanel or large classes, so those classes cannot cap the height.
                var root = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    MaxHeight = double.PositiveInfinity,
                };
                root.Classes.Add("dialogPanel");
                root.Classes.Add("large");

                // Title
                var titleText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                ApplyTranslation(titleText, TextBlock.TextProperty, "GerritBatchReview", serviceProvider);
                titleText.Classes.Add("heading");
                ApplyTranslation(titleText, ToolTip.TipProperty, "GerritBatchReview", serviceProvider);

                var titleBorder = new Border { Child = titleText };
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");
                root.Children.Add(titleBorder);

                // Body
                var body = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
                Grid.SetRow(body, 1);
                root.Children.Add(body);

                var options = new StackPanel { Margin = new Thickness(14, 14, 14, 8) };
                options.Classes.Add("dialogBody");
                body.Children.Add(options);

                var targetCount = new TextBlock();
                // The count text comes from the view model, not from a translation key, so it
                // follows whatever TargetCountText reports.
                targetCount.Bind(TextBlock.TextProperty, new ReflectionBinding("TargetCountText"));
                targetCount.Classes.Add("muted");
                options.Children.Add(targetCount);

                // The fixed 80-pixel height with wrapping and AcceptsReturn gives a multi-line
                // comment box that does not grow with its text.
                var message = new TextBox
                {
                    AcceptsReturn = true,
                    Height = 80,
                    TextWrapping = TextWrapping.Wrap,
                };
                ApplyTranslation(message, TextBox.PlaceholderTextProperty, "Comment", serviceProvider);
                message.Bind(TextBox.TextProperty, new ReflectionBinding("Message"));
                options.Children.Add(message);

                var notifyHint = new TextBlock();
                ApplyTranslation(notifyHint, TextBlock.TextProperty, "GerritNotifyDefault", serviceProvider);
                notifyHint.Classes.Add("muted");
                options.Children.Add(notifyHint);

                var noTransactionHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
                ApplyTranslation(noTransactionHint, TextBlock.TextProperty, "GerritBatchNoTransaction", serviceProvider);
                noTransactionHint.Classes.Add("muted");
                options.Children.Add(noTransactionHint);

                // Build_5 is called once for each item in LabelSelections to make that item's
                // control.
                var labelSelections = new ItemsControl
                {
                    ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_5(serviceProvider)),
                };
                labelSelections.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("LabelSelections"));
                // Marking this control as a shared-size scope lets grids inside the items that use
                // the same SharedSizeGroup line up their columns across rows.
                Grid.SetIsSharedSizeScope(labelSelections, true);
                options.Children.Add(labelSelections);

                var previewLabel = new TextBlock();
                ApplyTranslation(previewLabel, TextBlock.TextProperty, "GerritPreviewRequestedEffective", serviceProvider);
                previewLabel.Classes.Add("fieldLabel");
                options.Children.Add(previewLabel);

                // Preview of the targeted changes
                var preview = new DataGrid
                {
                    AutoGenerateColumns = false,
                    MinHeight = 280,
                    Margin = new Thickness(14, 0, 14, 14),
                    VerticalAlignment = VerticalAlignment.Stretch,
                    IsReadOnly = true,
                };
                Grid.SetRow(preview, 1);
                preview.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("Preview.Changes"));
                preview.Columns.Add(CreateColumn("#", new ReflectionBinding("Number"), 60));
                preview.Columns.Add(CreateColumn("Subject", new ReflectionBinding("Subject"), 220));
                // The raw revision, label and warning values pass through converters before
                // display. Number, Subject, Warning and IsSkipped are shown as they are.
                preview.Columns.Add(CreateColumn("PatchSet",
                    new ReflectionBinding("CurrentRevision") { Converter = GerritPatchSetShortConverter.Instance }, 80));
                preview.Columns.Add(CreateColumn("Effective",
                    new ReflectionBinding("EffectiveLabels") { Converter = GerritEffectiveLabelsConverter.Instance }, 140));
                preview.Columns.Add(CreateColumn("Warnings",
                    new ReflectionBinding("LabelWarnings") { Converter = GerritWarningsConverter.Instance }, 180));
                preview.Columns.Add(CreateColumn("状态", new ReflectionBinding("Warning"), 120));
                preview.Columns.Add(CreateColumn("Skip", new ReflectionBinding("IsSkipped"), 60));
                body.Children.Add(preview);

                // Footer
                var cancelButton = new Button { IsCancel = true };
                ApplyTranslation(cancelButton, ContentControl.ContentProperty, "Cancel", serviceProvider);
                cancelButton.Bind(Button.CommandProperty, new ReflectionBinding("CancelDialogCommand"));

                var confirmButton = new Button { IsDefault = true };
                ApplyTranslation(confirmButton, ContentControl.ContentProperty, "Confirm", serviceProvider);
                confirmButton.Bind(Button.CommandProperty, new ReflectionBinding("ConfirmCommand"));
                confirmButton.Classes.Add("primary");

                var buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                buttons.Children.Add(cancelButton);
                buttons.Children.Add(confirmButton);

                var footer = new Border { Child = buttons };
                Grid.SetRow(footer, 2);
                footer.Classes.Add("dialogFooter");
                root.Children.Add(footer);

                return root;
            }

            /// <summary>
            /// Makes a text column with a fixed pixel width. For example, 60 gives a column that
            /// stays 60 pixels wide instead of sizing to its content.
            /// </summary>
            private static DataGridTextColumn CreateColumn(string header, ReflectionBinding binding, double width)
            {
                return new DataGridTextColumn
                {
                    Header = header,
                    Binding = binding,
                    Width = new DataGridLength(width),
                };
            }

            /// <summary>
            /// Asks TrExtension for the value of the key. A binding result is attached with Bind,
            /// so the target follows that binding. Any other result is stored once with SetValue
            /// and does not change later.
            /// </summary>
            private static void ApplyTranslation(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
            {
                var value = new TrExtension(key).ProvideValue(serviceProvider);
                if (value is IBinding binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
