/*
 * Builds a feedback dialog in code: a three-row grid with a title bar, a scrolling form and a
 * footer of buttons. BuildDialog calls the three builders, and each one places its part in a fixed
 * grid row. Every data value comes from a ReflectionBinding, which looks up the property by name
 * on the DataContext when the dialog runs. So the view model must expose Title, IsBusy, Nickname,
 * Contact, Content, ContentCounterLabel, ErrorMessage, CancelCommand and SubmitCommand. All fixed
 * text goes through ApplyTr, so the labels come from localization keys.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using MultiGitGui.App.Converters;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml;

public partial class AddWorktreeView
{
    private partial class DialogBuildClosure
    {
        /// <summary>
        /// The row layout is "Auto,*,Auto", so the title and footer take only the height they need
        /// and the body gets the rest. The row each child lands in is set inside its builder by
        /// Grid.SetRow, not by the order the children are added.
        /// </summary>
        public static object BuildDialog(IServiceProvider serviceProvider)
        {
            var root = new Grid
            {
                Classes = { "dialogPanel", "medium" },
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            };

            root.Children.Add(BuildTitle(serviceProvider));
            root.Children.Add(BuildBody(serviceProvider));
            root.Children.Add(BuildFooter(serviceProvider));
            return root;
        }

        /// <summary>
        /// The title text gets an ellipsis when it is too long, and its tooltip is bound to the
        /// same Title so the full text can still be read.
        /// </summary>
        private static Border BuildTitle(IServiceProvider serviceProvider)
        {
            var titleBorder = new Border
            {
                Classes = { "dialogTitle" },
            };
            Grid.SetRow(titleBorder, 0);

            var titleGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };
            titleBorder.Child = titleGrid;

            var title = new TextBlock
            {
                Classes = { "heading" },
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            title.Bind(ToolTip.TipProperty, new ReflectionBinding("Title"));
            titleGrid.Children.Add(title);

            var spinner = new LoadingSpinner
            {
                Width = 16,
                Height = 16,
                StrokeThickness = 2,
            };
            Grid.SetColumn(spinner, 1);
            // ProvideValue on the dynamic resource gives back a binding rather than a fixed brush,
            // so the spinner colour follows later changes to the MggAccentBrush resource, such as
            // a theme switch.
            spinner.Bind(LoadingSpinner.BrushProperty,
                new DynamicResourceExtension("MggAccentBrush").ProvideValue(serviceProvider));
            // The spinner's activity and its visibility both follow IsBusy, so it only animates
            // and takes up space while work is running.
            spinner.Bind(LoadingSpinner.IsActiveProperty, new ReflectionBinding("IsBusy"));
            spinner.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));
            titleGrid.Children.Add(spinner);

            return titleBorder;
        }

        /// <summary>
        /// Wrapping the body in a ScrollViewer keeps the footer buttons reachable when the form is
        /// taller than the middle row, for example with a long error message.
        /// </summary>
        private static ScrollViewer BuildBody(IServiceProvider serviceProvider)
        {
            var scrollViewer = new ScrollViewer();
            Grid.SetRow(scrollViewer, 1);

            var body = new StackPanel
            {
                Classes = { "dialogBody" },
            };
            scrollViewer.Content = body;

            var privacyNotice = new TextBlock
            {
                Classes = { "muted" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
            };
            ApplyTr(privacyNotice, TextBlock.TextProperty, "FeedbackPrivacyNotice", serviceProvider);
            body.Children.Add(privacyNotice);

            var nicknameLabel = new TextBlock
            {
                Classes = { "fieldLabel" },
                Margin = new Thickness(0),
            };
            ApplyTr(nicknameLabel, TextBlock.TextProperty, "FeedbackNickname", serviceProvider);
            body.Children.Add(nicknameLabel);

            // The MaxLength values (64 for the nickname, 128 for contact, 2000 for content) cap
            // typed input in the control itself. The view model still receives whatever the
            // binding writes.
            var nicknameBox = new TextBox
            {
                MaxLength = 64,
            };
            nicknameBox.Bind(TextBox.TextProperty, new ReflectionBinding("Nickname"));
            ApplyTr(nicknameBox, TextBox.PlaceholderTextProperty, "FeedbackNicknamePlaceholder", serviceProvider);
            // The same attached ImeDuplicateInputGuard is turned on for each of the three text
            // boxes. A new input box should most likely get it too.
            ImeDuplicateInputGuard.SetIsEnabled(nicknameBox, true);
            body.Children.Add(nicknameBox);

            var contactLabel = new TextBlock
            {
                Classes = { "fieldLabel" },
            };
            ApplyTr(contactLabel, TextBlock.TextProperty, "FeedbackContact", serviceProvider);
            body.Children.Add(contactLabel);

            var contactBox = new TextBox
            {
                MaxLength = 128,
            };
            contactBox.Bind(TextBox.TextProperty, new ReflectionBinding("Contact"));
            ApplyTr(contactBox, TextBox.PlaceholderTextProperty, "FeedbackContactPlaceholder", serviceProvider);
            ImeDuplicateInputGuard.SetIsEnabled(contactBox, true);
            body.Children.Add(contactBox);

            var contentLabel = new TextBlock
            {
                Classes = { "fieldLabel" },
            };
            ApplyTr(contentLabel, TextBlock.TextProperty, "FeedbackContent", serviceProvider);
            body.Children.Add(contentLabel);

            // Content is the only multi-line field. AcceptsReturn lets Enter insert a line break
            // here instead of triggering the default Submit button.
            var contentBox = new TextBox
            {
                Classes = { "preferredFocus" },
                MaxLength = 2000,
                MinHeight = 120,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
            };
            contentBox.Bind(TextBox.TextProperty, new ReflectionBinding("Content"));
            ApplyTr(contentBox, TextBox.PlaceholderTextProperty, "FeedbackContentPlaceholder", serviceProvider);
            ImeDuplicateInputGuard.SetIsEnabled(contentBox, true);
            body.Children.Add(contentBox);

            var counter = new TextBlock
            {
                Classes = { "muted" },
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // The counter text is built by the view model's ContentCounterLabel, not worked out
            // from MaxLength here.
            counter.Bind(TextBlock.TextProperty, new ReflectionBinding("ContentCounterLabel"));
            body.Children.Add(counter);

            var error = new TextBlock
            {
                Classes = { "failure" },
                TextWrapping = TextWrapping.Wrap,
            };
            error.Bind(TextBlock.TextProperty, new ReflectionBinding("ErrorMessage"));
            // The text and the visibility read the same ErrorMessage, passed through
            // AppConverters.IsNotEmptyString, so the error line and its visibility change
            // together.
            error.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ErrorMessage")
            {
                Converter = AppConverters.IsNotEmptyString,
            });
            body.Children.Add(error);

            return scrollViewer;
        }

        private static Border BuildFooter(IServiceProvider serviceProvider)
        {
            var footer = new Border
            {
                Classes = { "dialogFooter" },
            };
            Grid.SetRow(footer, 2);

            var footerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };
            footer.Child = footerGrid;

            var optionalHint = new TextBlock
            {
                Classes = { "muted" },
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(optionalHint, 0);
            ApplyTr(optionalHint, TextBlock.TextProperty, "FeedbackOptionalHint", serviceProvider);
            footerGrid.Children.Add(optionalHint);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(buttons, 1);
            footerGrid.Children.Add(buttons);

            // IsCancel makes Escape press this button, and IsDefault on the submit button makes
            // Enter press that one. Both run their bound commands.
            var cancelButton = new Button
            {
                IsCancel = true,
            };
            ApplyTr(cancelButton, ContentControl.ContentProperty, "Cancel", serviceProvider);
            cancelButton.Bind(Button.CommandProperty, new ReflectionBinding("CancelCommand"));
            buttons.Children.Add(cancelButton);

            var submitButton = new Button
            {
                IsDefault = true,
                Classes = { "primary" },
            };
            submitButton.Bind(Button.CommandProperty, new ReflectionBinding("SubmitCommand"));
            buttons.Children.Add(submitButton);

            // The submit content is a two-column grid. Column 0 holds the spinner, and column 1
            // holds two labels that are both bound to IsBusy, so only one of them shows.
            var submitContent = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            };
            submitButton.Content = submitContent;

            var submitSpinner = new LoadingSpinner
            {
                Width = 14,
                Height = 14,
                StrokeThickness = 2,
                Margin = new Thickness(0, 0, 6, 0),
            };
            Grid.SetColumn(submitSpinner, 0);
            submitSpinner.Bind(LoadingSpinner.IsActiveProperty, new ReflectionBinding("IsBusy"));
            submitSpinner.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));
            submitContent.Children.Add(submitSpinner);

            // When IsBusy is true, the spinner and the submitting label show and the plain submit
            // label is hidden. When it is false, only the submit label shows, and the hidden
            // spinner and its 6-unit margin take no width.
            var submittingText = new TextBlock();
            Grid.SetColumn(submittingText, 1);
            ApplyTr(submittingText, TextBlock.TextProperty, "FeedbackSubmitting", serviceProvider);
            submittingText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));
            submitContent.Children.Add(submittingText);

            var submitText = new TextBlock();
            Grid.SetColumn(submitText, 1);
            ApplyTr(submitText, TextBlock.TextProperty, "FeedbackSubmit", serviceProvider);
            // The leading "!" negates IsBusy, which makes this label the exact opposite of the
            // submitting label above.
            submitText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsBusy"));
            submitContent.Children.Add(submitText);

            return footer;
        }

        /// <summary>
        /// ApplyTr lets one call handle both kinds of value a TrExtension can return. If
        /// ProvideValue gives a BindingBase, it is bound so the text can update later. Anything
        /// else is set once as a fixed value.
        /// </summary>
        private static void ApplyTr(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            var value = new TrExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
