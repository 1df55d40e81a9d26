/*
 * Builds, entirely in code, the control tree for a multi-step setup wizard and returns it as a
 * Grid. The Grid has a title band with progress text, a scrolling body holding four step panels,
 * and a footer with skip and navigation buttons. Each step panel's visibility is bound to a
 * boolean on the inherited DataContext, so which step shows, and moving between steps, is decided
 * by that object and not here. Every data binding is a string-path ReflectionBinding, and all
 * user-facing text comes from TrExtension lookups through the captured serviceProvider, via local
 * helper functions declared after the return.
 */
#pragma warning disable CS0169, CS0414, CS0649, CS1591, IDE0060, CA1416, CS0108

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MultiGitGui.App.Converters;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml
{
    public partial class AddWorktreeView
    {
        private partial class AddWorktreeViewClosure
        {
            /// <summary>
            /// Creates a fresh tree on each call and binds nothing to a concrete type, so the
            /// caller must supply a DataContext exposing the named properties and commands.
            /// </summary>
            public static object BuildWizardView(IServiceProvider serviceProvider)
            {
                // Rows are Auto,*,Auto, so the title and footer size to their content and the
                // scrolling body takes whatever height remains between them.
                var root = new Grid();
                root.Classes.Add("dialogPanel");
                root.Classes.Add("medium");
                root.RowDefinitions = new RowDefinitions("Auto,*,Auto");

                var titleBorder = new Border();
                Grid.SetRow(titleBorder, 0);
                titleBorder.Classes.Add("dialogTitle");
                var titlePanel = new StackPanel();
                titleBorder.Child = titlePanel;

                // The same translation key feeds both the heading text and its tooltip.
                var title = TranslatedText("WizardTitle", true, "heading");
                Translate(title, ToolTip.TipProperty, "WizardTitle");
                titlePanel.Children.Add(title);

                // The progress line reads as ProgressLabel, a literal dash, then StepLabel, all
                // muted and 4 units below the heading.
                var progressPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                var progressLabel = new TextBlock();
                BindTo(progressLabel, TextBlock.TextProperty, "ProgressLabel");
                progressLabel.Classes.Add("muted");
                progressPanel.Children.Add(progressLabel);
                // The separator is a fixed character, not a translation key, so it is the same in
                // every language.
                var separator = new TextBlock { Text = "—" };
                separator.Classes.Add("muted");
                progressPanel.Children.Add(separator);
                var stepLabel = new TextBlock();
                BindTo(stepLabel, TextBlock.TextProperty, "StepLabel");
                stepLabel.Classes.Add("muted");
                progressPanel.Children.Add(stepLabel);
                titlePanel.Children.Add(progressPanel);
                root.Children.Add(titleBorder);

                var scrollViewer = new ScrollViewer();
                Grid.SetRow(scrollViewer, 1);
                var body = new StackPanel();
                body.Classes.Add("dialogBody");
                scrollViewer.Content = body;

                // Shown only while IsWelcomeStep is true; the other three steps use their own
                // flags, and since they share one vertical StackPanel, any that are true at once
                // would stack in order.
                var welcomeStep = new StackPanel { Spacing = 8 };
                BindTo(welcomeStep, Visual.IsVisibleProperty, "IsWelcomeStep");
                welcomeStep.Children.Add(TranslatedText("WizardWelcomeIntro", true));
                welcomeStep.Children.Add(TranslatedText("WizardWelcomeHint", true, "muted"));
                var visualEffects = new CheckBox();
                Translate(visualEffects, ContentControl.ContentProperty, "AppearanceVisualEffects");
                BindTo(visualEffects, ToggleButton.IsCheckedProperty, "EnableVisualEffects");
                welcomeStep.Children.Add(visualEffects);
                var animations = new CheckBox();
                Translate(animations, ContentControl.ContentProperty, "AppearanceAnimations");
                BindTo(animations, ToggleButton.IsCheckedProperty, "AnimationsEnabled");
                welcomeStep.Children.Add(animations);
                welcomeStep.Children.Add(TranslatedText("WizardPerformanceHint", true, "muted"));
                // Set locally, the weight and the 8-unit top gap add to what the "warning" class
                // styles, setting this advice apart from the hints above it.
                var skipAdvice = TranslatedText("WizardSkipAdvice", true, "warning");
                skipAdvice.FontWeight = FontWeight.SemiBold;
                skipAdvice.Margin = new Thickness(0, 8, 0, 0);
                welcomeStep.Children.Add(skipAdvice);
                body.Children.Add(welcomeStep);

                var dataStep = new StackPanel { Spacing = 8 };
                BindTo(dataStep, Visual.IsVisibleProperty, "IsDataStep");
                dataStep.Children.Add(TranslatedText("StorageSetupIntro", true, "muted"));
                var pinnedHint = TranslatedText("StorageSetupPinnedHint", true, "warning");
                // IsPinned drives this warning and, through the "!IsPinned" paths below, disables
                // both storage radio buttons and the portable checkbox, so a pinned location shows
                // as read-only.
                BindTo(pinnedHint, Visual.IsVisibleProperty, "IsPinned");
                dataStep.Children.Add(pinnedHint);

                // Both radio buttons share this GroupName, so checking one clears the other.
                var useDefault = new RadioButton { GroupName = "WizardStorageRoot" };
                BindTo(useDefault, ToggleButton.IsCheckedProperty, "UseDefault");
                Translate(useDefault, ContentControl.ContentProperty, "StorageSetupUseDefault");
                BindTo(useDefault, InputElement.IsEnabledProperty, "!IsPinned");
                dataStep.Children.Add(useDefault);

                var defaultRoot = new TextBlock();
                BindTo(defaultRoot, TextBlock.TextProperty, "DefaultRoot");
                defaultRoot.Classes.Add("mono");
                defaultRoot.Classes.Add("muted");
                // A 24-unit left indent places the default path under its radio button's label
                // rather than under the button.
                defaultRoot.Margin = new Thickness(24, 0, 0, 0);
                defaultRoot.TextWrapping = TextWrapping.Wrap;
                dataStep.Children.Add(defaultRoot);

                var useCustom = new RadioButton { GroupName = "WizardStorageRoot" };
                // Checked state is the negation of UseDefault, so the two radio buttons reflect
                // one boolean: UseDefault true checks the first, false checks this one.
                BindTo(useCustom, ToggleButton.IsCheckedProperty, "!UseDefault");
                Translate(useCustom, ContentControl.ContentProperty, "StorageSetupUseCustom");
                BindTo(useCustom, InputElement.IsEnabledProperty, "!IsPinned");
                dataStep.Children.Add(useCustom);

                var customPathRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(24, 0, 0, 0)
                };
                var customPath = new TextBox();
                Grid.SetColumn(customPath, 0);
                BindTo(customPath, TextBox.TextProperty, "CustomPath");
                // The custom path box is editable only when UseDefault is false, which is also
                // when the custom radio button is checked.
                BindTo(customPath, InputElement.IsEnabledProperty, "!UseDefault");
                customPathRow.Children.Add(customPath);
                customPathRow.Children.Add(RowButton("Browse", "BrowseDataCommand", 1));
                dataStep.Children.Add(customPathRow);

                var portable = new CheckBox();
                Translate(portable, ContentControl.ContentProperty, "StorageSetupPortable");
                BindTo(portable, ToggleButton.IsCheckedProperty, "WritePortableMarker");
                BindTo(portable, InputElement.IsEnabledProperty, "!IsPinned");
                dataStep.Children.Add(portable);

                // Shows the resolved data location supplied by the DataContext, so the user sees
                // the outcome of the choices above.
                var effectivePath = new TextBlock();
                BindTo(effectivePath, TextBlock.TextProperty, "EffectiveDataPath");
                effectivePath.Classes.Add("mono");
                effectivePath.TextWrapping = TextWrapping.Wrap;
                dataStep.Children.Add(effectivePath);

                var dataError = new TextBlock();
                BindTo(dataError, TextBlock.TextProperty, "DataError");
                dataError.Classes.Add("failure");
                dataError.TextWrapping = TextWrapping.Wrap;
                // Visibility needs a bool, so the same DataError string goes through
                // IsNotEmptyString; an empty or missing error therefore hides the line instead of
                // leaving an empty gap.
                dataError.Bind(Visual.IsVisibleProperty, new ReflectionBinding("DataError")
                {
                    Converter = AppConverters.IsNotEmptyString
                });
                dataStep.Children.Add(dataError);
                body.Children.Add(dataStep);

                var gitStep = new StackPanel { Spacing = 8 };
                BindTo(gitStep, Visual.IsVisibleProperty, "IsGitStep");
                gitStep.Children.Add(TranslatedText("WizardGitIntro", true, "muted"));
                var executableLabel = TranslatedText("GitExecutable", false, "fieldLabel");
                // A local value takes precedence over style setters in Avalonia, so this zero
                // margin overrides any margin the fieldLabel class would give.
                executableLabel.Margin = new Thickness(0, 0, 0, 0);
                gitStep.Children.Add(executableLabel);

                // Four columns: the stretching path box, then Browse, Validate and the spinner,
                // each sized to content.
                var executableRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
                var executablePath = new TextBox();
                Grid.SetColumn(executablePath, 0);
                BindTo(executablePath, TextBox.TextProperty, "ExecutablePath");
                executableRow.Children.Add(executablePath);
                executableRow.Children.Add(RowButton("Browse", "BrowseExecutableCommand", 1));
                var validate = RowButton("GitValidate", "ValidateGitCommand", 2);
                // Validate is disabled while IsValidatingGit is true, so a second check cannot
                // start during the first; the spinner below is active and visible only for that
                // same span.
                BindTo(validate, InputElement.IsEnabledProperty, "!IsValidatingGit");
                executableRow.Children.Add(validate);
                var spinner = new LoadingSpinner { Width = 14, Height = 14, StrokeThickness = 2 };
                Grid.SetColumn(spinner, 3);
                BindTo(spinner, LoadingSpinner.IsActiveProperty, "IsValidatingGit");
                BindTo(spinner, Visual.IsVisibleProperty, "IsValidatingGit");
                spinner.VerticalAlignment = VerticalAlignment.Center;
                spinner.Margin = new Thickness(6, 0, 0, 0);
                executableRow.Children.Add(spinner);
                gitStep.Children.Add(executableRow);

                gitStep.Children.Add(TranslatedText("GitExecutableHint", true, "muted"));

                var validationMessage = new TextBlock();
                BindTo(validationMessage, TextBlock.TextProperty, "GitValidationMessage");
                validationMessage.TextWrapping = TextWrapping.Wrap;
                validationMessage.Classes.Add("mono");
                // Adds the "failure" class only while GitValidationFailed is true, so the same
                // message shows as an error or as ordinary mono text depending on the result.
                validationMessage.BindClass("failure", new ReflectionBinding("GitValidationFailed"), null);
                gitStep.Children.Add(validationMessage);

                gitStep.Children.Add(TranslatedText("GitHome", false, "fieldLabel"));
                // PathRow gives the home directory and global config fields the same
                // box-plus-Browse layout as the custom data path.
                gitStep.Children.Add(PathRow("HomeDirectory", "BrowseHomeCommand"));
                gitStep.Children.Add(TranslatedText("GitHomeHint", true, "muted"));
                gitStep.Children.Add(TranslatedText("GitGlobalConfig", false, "fieldLabel"));
                gitStep.Children.Add(PathRow("GlobalConfigPath", "BrowseGlobalConfigCommand"));
                body.Children.Add(gitStep);

                var doneStep = new StackPanel { Spacing = 8 };
                BindTo(doneStep, Visual.IsVisibleProperty, "IsDoneStep");
                doneStep.Children.Add(TranslatedText("WizardDoneIntro", true));
                doneStep.Children.Add(TranslatedText("WizardDoneHint", true, "muted"));
                body.Children.Add(doneStep);
                root.Children.Add(scrollViewer);

                var footer = new Border();
                Grid.SetRow(footer, 2);
                footer.Classes.Add("dialogFooter");
                // Columns Auto,*,Auto: the star column takes the spare width, pushing Skip to the
                // left edge and the navigation buttons to the right.
                var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                footer.Child = footerGrid;

                var skip = CommandButton("Skip", "SkipCommand");
                Grid.SetColumn(skip, 0);
                footerGrid.Children.Add(skip);

                var navigation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                Grid.SetColumn(navigation, 2);
                // Back has no visibility or enabled binding here; as a command-bound Button it is
                // enabled by BackCommand's CanExecute.
                navigation.Children.Add(CommandButton("WizardBack", "BackCommand"));
                var next = CommandButton("WizardNext", "NextCommand");
                // Next and Finish are bound to opposite values of CanFinish, so exactly one of the
                // two is visible in the same slot; both are primary and default.
                BindTo(next, Visual.IsVisibleProperty, "!CanFinish");
                next.IsDefault = true;
                next.Classes.Add("primary");
                navigation.Children.Add(next);
                var finish = CommandButton("WizardFinish", "FinishCommand");
                BindTo(finish, Visual.IsVisibleProperty, "CanFinish");
                finish.IsDefault = true;
                finish.Classes.Add("primary");
                navigation.Children.Add(finish);
                footerGrid.Children.Add(navigation);
                root.Children.Add(footer);

                // The functions below are local functions that capture serviceProvider; C# allows
                // them to be called above their declarations.
                return root;

                // TrExtension may return a binding or a plain value; a binding is attached so the
                // property follows its source, while a plain value is set once and does not change
                // afterwards.
                void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
                {
                    var value = new TrExtension(key).ProvideValue(serviceProvider);
                    if (value is BindingBase binding)
                        target.Bind(property, binding);
                    else
                        target.SetValue(property, value);
                }

                // The path is resolved by reflection at runtime against the DataContext, so a
                // misspelled name is not a compile error and only shows up when the binding runs;
                // a leading "!" negates the value.
                void BindTo(AvaloniaObject target, AvaloniaProperty property, string path)
                {
                    target.Bind(property, new ReflectionBinding(path));
                }

                // Builds a translated TextBlock with any number of style classes, including none,
                // and turns on wrapping only when wrap is true, otherwise keeping the default.
                TextBlock TranslatedText(string key, bool wrap, params string[] classes)
                {
                    var textBlock = new TextBlock();
                    Translate(textBlock, TextBlock.TextProperty, key);
                    foreach (var className in classes)
                        textBlock.Classes.Add(className);
                    if (wrap)
                        textBlock.TextWrapping = TextWrapping.Wrap;
                    return textBlock;
                }

                // Pairs a translated caption with a command bound by path, the shape used by every
                // button in the wizard.
                Button CommandButton(string key, string commandPath)
                {
                    var button = new Button();
                    Translate(button, ContentControl.ContentProperty, key);
                    BindTo(button, Button.CommandProperty, commandPath);
                    return button;
                }

                // Adds a column placement and a 6-unit left margin so the button sits just right
                // of the element before it in a row grid.
                Button RowButton(string key, string commandPath, int column)
                {
                    var button = CommandButton(key, commandPath);
                    Grid.SetColumn(button, column);
                    button.Margin = new Thickness(6, 0, 0, 0);
                    return button;
                }

                // Returns a two-column row: a text box bound to textPath that stretches, and a
                // Browse button bound to commandPath in the auto-width column.
                Grid PathRow(string textPath, string commandPath)
                {
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                    var textBox = new TextBox();
                    Grid.SetColumn(textBox, 0);
                    BindTo(textBox, TextBox.TextProperty, textPath);
                    row.Children.Add(textBox);
                    row.Children.Add(RowButton("Browse", commandPath, 1));
                    return row;
                }
            }
        }
    }
}
