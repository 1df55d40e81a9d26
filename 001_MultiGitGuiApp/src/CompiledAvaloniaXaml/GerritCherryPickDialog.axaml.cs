/*
 * Builds the Gerrit cherry-pick dialog as a control tree in code, not markup, and returns it for a
 * host to set its data context. The view model must supply every bound path, such as IsLocal,
 * Recommended, DestinationBranch and ConfirmCommand, all resolved by name at runtime through
 * ReflectionBinding. Two radio buttons switch between a local-repository panel and a Gerrit-branch
 * panel, each shown only while its mode flag is true. Shared helpers build labels, repository
 * lists and warning text, and resolve localized strings through SetLocalized.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using MultiGitGui.App.ViewModels.Dialogs.Gerrit;
using MultiGitGui.App.Views;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml
{
    public partial class AddWorktreeView
    {
        private partial class DialogBuildClosure2
        {
            /// <summary>
            /// The three grid rows are Auto, Star and Auto, so the title and footer keep their
            /// natural height and the scrolling body takes all the space left between them.
            /// </summary>
            public static object BuildCherryPickDialog(IServiceProvider services)
            {
                var root = new Grid
                {
                    RowDefinitions = new RowDefinitions
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(new GridLength(1, GridUnitType.Star)),
                        new RowDefinition(GridLength.Auto)
                    }
                };
                root.Classes.Add("dialogPanel");
                root.Classes.Add("large");

                var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                SetLocalized(title, TextBlock.TextProperty, "GerritCherryPickTitle", services);
                title.Classes.Add("heading");
                // The same localized title is also the tooltip, so a title cut off by the ellipsis
                // can still be read in full on hover.
                SetLocalized(title, ToolTip.TipProperty, "GerritCherryPickTitle", services);
                var titleBorder = new Border { Child = title };
                titleBorder.Classes.Add("dialogTitle");
                Grid.SetRow(titleBorder, 0);
                root.Children.Add(titleBorder);

                var body = new StackPanel();
                body.Classes.Add("dialogBody");

                var headerTitle = new TextBlock { FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
                headerTitle.Bind(TextBlock.TextProperty, new ReflectionBinding("HeaderTitle"));
                body.Children.Add(headerTitle);

                var headerMeta = new TextBlock { TextWrapping = TextWrapping.Wrap };
                headerMeta.Bind(TextBlock.TextProperty, new ReflectionBinding("HeaderMeta"));
                headerMeta.Classes.Add("muted");
                body.Children.Add(headerMeta);

                // Both radio buttons share one GroupName, which makes them mutually exclusive;
                // each checked state is bound to its own view-model flag.
                var localMode = new RadioButton { GroupName = "CherryPickMode" };
                SetLocalized(localMode, ContentControl.ContentProperty, "GerritCherryPickLocal", services);
                localMode.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsLocal"));
                body.Children.Add(localMode);

                var gerritBranchMode = new RadioButton { GroupName = "CherryPickMode" };
                SetLocalized(gerritBranchMode, ContentControl.ContentProperty, "GerritCherryPickGerritBranch", services);
                gerritBranchMode.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsGerritBranch"));
                body.Children.Add(gerritBranchMode);

                var localPanel = new StackPanel { Spacing = 8 };
                localPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsLocal"));

                var emptyWorkspace = new TextBlock { TextWrapping = TextWrapping.Wrap };
                SetLocalized(emptyWorkspace, TextBlock.TextProperty, "GerritCherryPickEmptyWorkspace", services);
                emptyWorkspace.Classes.Add("muted");
                // The leading "!" in the path negates the boolean, so the empty-workspace note
                // shows exactly when the filter box is hidden.
                emptyWorkspace.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!HasRepositories"));
                localPanel.Children.Add(emptyWorkspace);

                var filter = new TextBox();
                SetLocalized(filter, TextBox.PlaceholderTextProperty, "GerritCherryPickFilter", services);
                filter.Bind(TextBox.TextProperty, new ReflectionBinding("Filter"));
                filter.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasRepositories"));
                localPanel.Children.Add(filter);

                // Each label and list pair is hidden together through the same flag, so an empty
                // section leaves no orphan heading; the recommended list is capped at 180 pixels
                // and the full list at 220.
                localPanel.Children.Add(CreateFieldLabel("GerritCherryPickRecommended", "HasRecommended", services));
                localPanel.Children.Add(CreateRepositoryList("Recommended", "HasRecommended", 180, BuildContent, services));
                localPanel.Children.Add(CreateFieldLabel("GerritCherryPickAllRepos", "HasRemaining", services));
                localPanel.Children.Add(CreateRepositoryList("Remaining", "HasRemaining", 220, BuildContent, services));

                var remoteGuidance = CreateWarningText();
                remoteGuidance.Bind(TextBlock.TextProperty, new ReflectionBinding("SelectedRemoteGuidance"));
                // IsNotNull turns the guidance string into visibility, so the warning disappears
                // when the view model sets it to null; an empty string would still show an empty
                // block.
                remoteGuidance.Bind(Visual.IsVisibleProperty, new ReflectionBinding("SelectedRemoteGuidance") { Converter = ObjectConverters.IsNotNull });
                localPanel.Children.Add(remoteGuidance);

                body.Children.Add(localPanel);

                var branchPanel = new StackPanel { Spacing = 8 };
                branchPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsGerritBranch"));

                // MinimumPrefixLength of 0 lets suggestions appear before anything is typed, and
                // ContainsOrdinal matches the typed text anywhere inside a candidate by ordinal
                // comparison.
                var branch = new AutoCompleteBox
                {
                    FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
                    MinimumPrefixLength = 0,
                    MaxDropDownHeight = 280
                };
                branch.Bind(AutoCompleteBox.ItemsSourceProperty, new ReflectionBinding("BranchCandidates"));
                // TwoWay is set explicitly so typed or picked text flows back into
                // DestinationBranch, which the same-branch and branch-error warnings depend on.
                branch.Bind(AutoCompleteBox.TextProperty, new ReflectionBinding("DestinationBranch") { Mode = BindingMode.TwoWay });
                SetLocalized(branch, AutoCompleteBox.PlaceholderTextProperty, "GerritCherryPickBranch", services);
                branchPanel.Children.Add(branch);

                var sameBranch = CreateWarningText();
                SetLocalized(sameBranch, TextBlock.TextProperty, "GerritCherryPickSameBranch", services);
                sameBranch.Bind(Visual.IsVisibleProperty, new ReflectionBinding("SameBranchBlocked"));
                branchPanel.Children.Add(sameBranch);

                var branchError = CreateWarningText();
                branchError.Bind(TextBlock.TextProperty, new ReflectionBinding("BranchError"));
                branchError.Bind(Visual.IsVisibleProperty, new ReflectionBinding("BranchError") { Converter = ObjectConverters.IsNotNull });
                branchPanel.Children.Add(branchError);

                body.Children.Add(branchPanel);

                var scroll = new ScrollViewer { Content = body };
                Grid.SetRow(scroll, 1);
                root.Children.Add(scroll);

                // IsCancel lets Escape trigger this button and IsDefault below lets Enter trigger
                // Confirm, so keyboard users reach the same commands as clicks.
                var cancel = new Button { IsCancel = true };
                SetLocalized(cancel, ContentControl.ContentProperty, "Cancel", services);
                cancel.Bind(Button.CommandProperty, new ReflectionBinding("CancelDialogCommand"));

                var confirm = new Button { IsDefault = true };
                SetLocalized(confirm, ContentControl.ContentProperty, "Confirm", services);
                confirm.Bind(Button.CommandProperty, new ReflectionBinding("ConfirmCommand"));
                confirm.Classes.Add("primary");

                var buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                buttons.Children.Add(cancel);
                buttons.Children.Add(confirm);

                var footer = new Border { Child = buttons };
                footer.Classes.Add("dialogFooter");
                Grid.SetRow(footer, 2);
                root.Children.Add(footer);

                return root;
            }

            /// <summary>
            /// visibilityPath names a boolean view-model property; the label is visible only while
            /// it is true.
            /// </summary>
            private static TextBlock CreateFieldLabel(string key, string visibilityPath, IServiceProvider services)
            {
                var label = new TextBlock();
                SetLocalized(label, TextBlock.TextProperty, key, services);
                label.Classes.Add("fieldLabel");
                label.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
                return label;
            }

            /// <summary>
            /// Both repository lists bind the same SelectedRepository, so one selection is
            /// reflected in whichever list holds it. The OneWay mode means the list shows the view
            /// model's selection but this binding writes nothing back; SelectRepositoryCommand is
            /// attached instead, and a double tap runs ConfirmCommand.
            /// </summary>
            private static ListBox CreateRepositoryList(string itemsPath, string visibilityPath, double maxHeight, Func<IServiceProvider, object> buildItem, IServiceProvider services)
            {
                var list = new ListBox { MaxHeight = maxHeight };
                list.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(itemsPath));
                list.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("SelectedRepository") { Mode = BindingMode.OneWay });
                list.Bind(ListCommandBindings.SelectItemCommandProperty, new ReflectionBinding("SelectRepositoryCommand"));
                list.Bind(ListCommandBindings.DoubleTappedCommandProperty, new ReflectionBinding("ConfirmCommand"));
                list.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
                // The template ignores both the item and its namespace argument and builds a fresh
                // control from buildItem for each container; the item reaches that control through
                // the inherited data context.
                list.ItemTemplate = new FuncDataTemplate<GerritCherryPickRepositoryItem>((_, _) => (Control)buildItem(services));
                return list;
            }

            private static TextBlock CreateWarningText()
            {
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
                // Binding to a resource observable instead of reading the brush once lets the
                // warning colour follow later resource or theme changes.
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("MggRemovedBrush"));
                return text;
            }

            /// <summary>
            /// TrExtension may hand back either a binding or a plain value: a binding is attached
            /// so the text can update later, while any other value is stored once with SetValue.
            /// </summary>
            private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
            {
                var value = new TrExtension(key).ProvideValue(services);
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
