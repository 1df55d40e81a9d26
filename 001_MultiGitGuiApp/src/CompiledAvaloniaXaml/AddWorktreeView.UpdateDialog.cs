/*
 * Builds the update dialog's control tree in code and returns the root grid. Text, visibility and
 * commands all come from reflection bindings that resolve property names against the tree's data
 * context. The release card stacks one panel per update state: checking, up to date, available,
 * downloading and failed. Each panel is shown by its own boolean, and the footer buttons are gated
 * by the same flags, so what appears depends on how the data context sets them. Translated strings
 * come from TrExtension through the supplied service provider, and the changelog's items panel
 * comes from BuildChangelogPanel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using MultiGitGui.App.Converters;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml;

public partial class AddWorktreeView
{
    private partial class DialogBuildClosure
    {
        // Update dialog: header with the app icon and a spinner while checking, a card with the installed
        // version, the release details for the current state and a footer with the actions of that state.
        public static object BuildUpdateDialog(IServiceProvider serviceProvider)
        {
            // Resolves a localization key through TrExtension with the caller's service provider;
            // the result is passed through SetOrBind, which handles it whether it comes back as a
            // binding or as a plain value.
            object Tr(string key) => new TrExtension(key).ProvideValue(serviceProvider);

            // A BindingBase has to be attached with Bind so the property tracks its source; any
            // other value, including null, is stored directly with SetValue.
            static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
            {
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }

            // Each call opens the asset stream and decodes a new Bitmap, so the header icon and
            // the large card image each get their own bitmap instance.
            static Bitmap LoadAppIcon() =>
                new Bitmap(AssetLoader.Open(new Uri("avares://MultiGitGui/Assets/app.png")));

            // Text is fixed per key; the style classes are added in the order given, and passing
            // none leaves the TextBlock unclassed.
            TextBlock LocalizedText(string key, params string[] classes)
            {
                var text = new TextBlock();
                SetOrBind(text, TextBlock.TextProperty, Tr(key));
                foreach (var styleClass in classes)
                    text.Classes.Add(styleClass);
                return text;
            }

            // Unlike LocalizedText, the text follows a data context property by name, so it
            // updates whenever that property changes.
            static TextBlock BoundText(string path, params string[] classes)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
                foreach (var styleClass in classes)
                    text.Classes.Add(styleClass);
                return text;
            }

            // All state panels sit in the same vertical stack, and a panel whose flag is false is
            // dropped from layout, so only the active states take up space.
            static StackPanel StatePanel(string visibleWhen, double spacing)
            {
                var panel = new StackPanel { Spacing = spacing };
                panel.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibleWhen));
                return panel;
            }

            // Content, command and visibility are bound separately, which lets buttons share a
            // command but show in different states; for example, Close uses CancelCommand while
            // checking but CloseDialogCommand when up to date or failed.
            Button FooterButton(string textKey, string command, string visibleWhen)
            {
                var button = new Button();
                SetOrBind(button, ContentControl.ContentProperty, Tr(textKey));
                button.Bind(Button.CommandProperty, new ReflectionBinding(command));
                button.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibleWhen));
                return button;
            }

            // The Auto,*,Auto rows give the header and footer their natural height and let the
            // body fill whatever height remains.
            var root = new Grid
            {
                Classes = { "dialogPanel", "large" },
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            };

            // Header
            var titleBar = new Border { Classes = { "dialogTitle" } };
            Grid.SetRow(titleBar, 0);
            root.Children.Add(titleBar);

            // Three columns hold the icon, the title text (which takes the remaining width) and
            // the spinner.
            var titleGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10,
            };
            titleBar.Child = titleGrid;

            var headerIcon = new Border { Classes = { "updateAppIcon" }, Width = 30, Height = 30 };
            Grid.SetColumn(headerIcon, 0);
            headerIcon.Child = new Image { Source = LoadAppIcon(), Stretch = Stretch.Uniform };
            titleGrid.Children.Add(headerIcon);

            var titleStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(titleStack, 1);
            titleGrid.Children.Add(titleStack);

            // The title is trimmed with an ellipsis, and the tooltip is bound to the same Title so
            // the full text stays readable when cut.
            var titleText = BoundText("Title", "heading");
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            titleText.Bind(ToolTip.TipProperty, new ReflectionBinding("Title"));
            titleStack.Children.Add(titleText);

            var subtitleText = LocalizedText("UpdateSubtitle", "muted");
            subtitleText.TextTrimming = TextTrimming.CharacterEllipsis;
            titleStack.Children.Add(subtitleText);

            // The brush follows the MggAccentBrush resource through an observable, so it updates
            // if the resource changes; IsActive and IsVisible both track IsChecking, so the
            // spinner only animates while shown.
            var spinner = new LoadingSpinner { Width = 16, Height = 16, StrokeThickness = 2 };
            Grid.SetColumn(spinner, 2);
            spinner.Bind(LoadingSpinner.BrushProperty, spinner.GetResourceObservable("MggAccentBrush"));
            spinner.Bind(LoadingSpinner.IsActiveProperty, new ReflectionBinding("IsChecking"));
            spinner.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsChecking"));
            titleGrid.Children.Add(spinner);

            // Body
            var body = new Grid
            {
                Margin = new Thickness(14),
                ColumnDefinitions = new ColumnDefinitions("180,12,*"),
            };
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            var currentCard = new Border { Classes = { "updateCurrentCard" } };
            Grid.SetColumn(currentCard, 0);
            body.Children.Add(currentCard);

            var currentStack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
            currentCard.Child = currentStack;

            currentStack.Children.Add(new Image
            {
                Source = LoadAppIcon(),
                Width = 112,
                Height = 112,
                Stretch = Stretch.Uniform,
            });

            var currentLabel = LocalizedText("UpdateCurrentVersionLabel", "muted");
            currentLabel.HorizontalAlignment = HorizontalAlignment.Center;
            currentStack.Children.Add(currentLabel);

            var currentVersion = BoundText("CurrentVersion", "updateCurrentVersion");
            currentVersion.HorizontalAlignment = HorizontalAlignment.Center;
            currentStack.Children.Add(currentVersion);

            var releaseCard = new Border { Classes = { "updateReleaseCard" } };
            Grid.SetColumn(releaseCard, 2);
            body.Children.Add(releaseCard);

            // MaxHeight 420 caps the release card, so a long changelog scrolls inside it instead
            // of growing the dialog.
            var releaseStack = new StackPanel { Spacing = 8 };
            releaseCard.Child = new ScrollViewer { MaxHeight = 420, Content = releaseStack };

            // Checking
            var checkingPanel = StatePanel("IsChecking", 6);
            releaseStack.Children.Add(checkingPanel);

            var checkingText = LocalizedText("UpdateChecking", "heading");
            checkingText.TextWrapping = TextWrapping.Wrap;
            checkingPanel.Children.Add(checkingText);

            var checkingHint = LocalizedText("UpdateCheckingHint", "muted");
            checkingHint.TextWrapping = TextWrapping.Wrap;
            checkingPanel.Children.Add(checkingHint);

            // Up to date
            var upToDatePanel = StatePanel("IsUpToDate", 6);
            releaseStack.Children.Add(upToDatePanel);

            var upToDateText = LocalizedText("UpdateUpToDate", "heading");
            upToDateText.TextWrapping = TextWrapping.Wrap;
            upToDatePanel.Children.Add(upToDateText);

            var noActionText = LocalizedText("UpdateNoActionNeeded", "muted");
            noActionText.TextWrapping = TextWrapping.Wrap;
            upToDatePanel.Children.Add(noActionText);

            // Available
            var availablePanel = StatePanel("IsAvailable", 8);
            releaseStack.Children.Add(availablePanel);

            var versionRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8,
            };
            availablePanel.Children.Add(versionRow);

            var versionText = BoundText("VersionLabel", "heading");
            versionText.TextWrapping = TextWrapping.Wrap;
            Grid.SetColumn(versionText, 0);
            versionRow.Children.Add(versionText);

            var newBadge = new Border { Classes = { "updateBadge" } };
            Grid.SetColumn(newBadge, 1);
            newBadge.Child = LocalizedText("UpdateNewBadge", "updateBadgeText");
            versionRow.Children.Add(newBadge);

            var publishedText = BoundText("PublishedLabel", "muted");
            publishedText.TextWrapping = TextWrapping.Wrap;
            availablePanel.Children.Add(publishedText);

            var changelogTitle = LocalizedText("UpdateChangelogTitle", "fieldLabel");
            changelogTitle.Margin = new Thickness(0, 4, 0, 0);
            availablePanel.Children.Add(changelogTitle);

            // The items panel template builds a new panel through BuildChangelogPanel each time it
            // is applied and casts the result to Panel.
            var changelogList = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildChangelogPanel(serviceProvider)),
            };
            changelogList.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Changelog"));
            availablePanel.Children.Add(changelogList);

            // Within the available state the error line only shows when the IsNotEmptyString
            // converter reports true for ErrorMessage, while the failed panel below shows
            // ErrorMessage without that check.
            var availableError = BoundText("ErrorMessage", "failure");
            availableError.TextWrapping = TextWrapping.Wrap;
            availableError.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ErrorMessage")
            {
                Converter = AppConverters.IsNotEmptyString,
            });
            availablePanel.Children.Add(availableError);

            // Downloading
            var downloadingPanel = StatePanel("IsDownloading", 8);
            releaseStack.Children.Add(downloadingPanel);

            var downloadingText = LocalizedText("UpdateDownloading", "heading");
            downloadingText.TextWrapping = TextWrapping.Wrap;
            downloadingPanel.Children.Add(downloadingText);

            // The range is 0 to 1, so DownloadProgressFraction is read as a fraction: 0.25 fills a
            // quarter of the bar, and the bound label beneath carries the textual form.
            var downloadProgress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 8 };
            downloadProgress.Bind(ProgressBar.ValueProperty, new ReflectionBinding("DownloadProgressFraction"));
            downloadingPanel.Children.Add(downloadProgress);

            downloadingPanel.Children.Add(BoundText("DownloadProgressLabel", "muted"));

            // Failed
            var failedPanel = StatePanel("IsFailed", 6);
            releaseStack.Children.Add(failedPanel);

            var failedText = LocalizedText("UpdateCheckFailed", "failure");
            failedText.TextWrapping = TextWrapping.Wrap;
            failedPanel.Children.Add(failedText);

            var failedError = BoundText("ErrorMessage");
            failedError.TextWrapping = TextWrapping.Wrap;
            failedPanel.Children.Add(failedError);

            // Footer
            var footer = new Border { Classes = { "dialogFooter" } };
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);

            var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            footer.Child = footerGrid;

            // CheckBox IsChecked binds two-way by default, so toggling writes NeverRemind back to
            // the data context; the box is only visible in the available state.
            var neverRemind = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(neverRemind, 0);
            SetOrBind(neverRemind, ContentControl.ContentProperty, Tr("UpdateNeverRemind"));
            neverRemind.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("NeverRemind"));
            neverRemind.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsAvailable"));
            footerGrid.Children.Add(neverRemind);

            // The buttons appear left to right in the order they are added, and hidden ones take
            // no space, so only the active state's buttons are laid out against the right edge.
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(actions, 1);
            footerGrid.Children.Add(actions);

            // IsCancel lets the Escape key activate the button; it is set on the downloading
            // Cancel, the checking Close and the available Later buttons, but not on the Close
            // buttons shown when up to date or failed.
            var cancelDownload = FooterButton("Cancel", "CancelCommand", "IsDownloading");
            cancelDownload.IsCancel = true;
            actions.Children.Add(cancelDownload);

            var closeWhileChecking = FooterButton("Close", "CancelCommand", "IsChecking");
            closeWhileChecking.IsCancel = true;
            actions.Children.Add(closeWhileChecking);

            // Check-again and Retry run the same CheckForUpdatesCommand and differ only in label
            // and in the state that shows them.
            actions.Children.Add(FooterButton("UpdateCheckAgain", "CheckForUpdatesCommand", "IsUpToDate"));
            actions.Children.Add(FooterButton("Close", "CloseDialogCommand", "IsUpToDate"));
            actions.Children.Add(FooterButton("UpdateRetry", "CheckForUpdatesCommand", "IsFailed"));
            actions.Children.Add(FooterButton("Close", "CloseDialogCommand", "IsFailed"));

            var later = FooterButton("UpdateLater", "PostponeCommand", "IsAvailable");
            later.IsCancel = true;
            actions.Children.Add(later);

            // Visibility comes from its own ShowWebsiteAction flag rather than a state flag, so it
            // can appear alongside any state's buttons.
            actions.Children.Add(FooterButton("UpdateOpenWebsite", "OpenWebsiteCommand", "ShowWebsiteAction"));

            // Install is gated by CanDownload rather than IsAvailable, so it can stay hidden
            // during the available state; IsDefault lets Enter activate it and the primary class
            // styles it as the main action.
            var install = FooterButton("UpdateInstall", "DownloadAndInstallCommand", "CanDownload");
            install.IsDefault = true;
            install.Classes.Add("primary");
            actions.Children.Add(install);

            return root;
        }
    }
}
