/*
 * Builds, in code, the visual tree for one repository row in a cherry-pick list: a header grid
 * above a horizontal status row. Every text and visibility value is bound by property name to the
 * row's data context through reflection bindings, so the data object must expose those property
 * names. The dirty marker is the one label taken from a translation extension rather than from the
 * data. It is resolved through the service provider passed to BuildContent.
 */
#pragma warning disable 1591

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using MultiGitGui.Ui.Localization;

namespace CompiledAvaloniaXaml
{
    public partial class AddWorktreeView
    {
        private partial class DialogBuildClosure2
        {
            /// <summary>
            /// Returns the finished root panel. param is used only to resolve the translated dirty
            /// label.
            /// </summary>
            public static object BuildContent(global::System.IServiceProvider param)
            {
                var root = new StackPanel
                {
                    Margin = new Thickness(0, 2, 0, 2),
                    Spacing = 2,
                };

                var headerRow = new Grid();
                root.Children.Add(headerRow);
                headerRow.Classes.Add("inlineRow");
                // The star column takes whatever width remains, so the name is the text that
                // shrinks and trims first. The two auto columns keep project and branch at their
                // natural widths.
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameText = new TextBlock();
                headerRow.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("EffectiveName"));
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                // The tooltip repeats the full name, because the visible text can be cut off with
                // an ellipsis.
                nameText.Bind(ToolTip.TipProperty, new ReflectionBinding("EffectiveName"));

                var projectText = new TextBlock();
                headerRow.Children.Add(projectText);
                Grid.SetColumn(projectText, 1);
                projectText.Bind(TextBlock.TextProperty, new ReflectionBinding("ProjectName"));
                projectText.Classes.Add("muted");
                projectText.Margin = new Thickness(8, 0, 0, 0);
                projectText.TextTrimming = TextTrimming.CharacterEllipsis;

                var branchText = new TextBlock();
                headerRow.Children.Add(branchText);
                Grid.SetColumn(branchText, 2);
                branchText.Bind(TextBlock.TextProperty, new ReflectionBinding("CurrentBranch"));
                branchText.Classes.Add("muted");
                branchText.Margin = new Thickness(8, 0, 0, 0);
                branchText.TextTrimming = TextTrimming.CharacterEllipsis;

                // The status labels sit side by side, and each hides itself independently. A row
                // with no flags set shows only the recommendation.
                var statusRow = new StackPanel();
                root.Children.Add(statusRow);
                statusRow.Orientation = Orientation.Horizontal;
                statusRow.Classes.Add("inlineRow");

                var recommendationText = new TextBlock();
                statusRow.Children.Add(recommendationText);
                recommendationText.Bind(TextBlock.TextProperty, new ReflectionBinding("RecommendationLabel"));
                recommendationText.Classes.Add("muted");

                var fetchHintText = new TextBlock();
                statusRow.Children.Add(fetchHintText);
                fetchHintText.Bind(TextBlock.TextProperty, new ReflectionBinding("FetchHint"));
                fetchHintText.Classes.Add("muted");
                // IsNotNull hides the hint only when FetchHint is null. An empty string still
                // makes it visible.
                fetchHintText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("FetchHint")
                {
                    Converter = ObjectConverters.IsNotNull,
                });

                var remoteUnavailableText = new TextBlock();
                statusRow.Children.Add(remoteUnavailableText);
                remoteUnavailableText.Bind(TextBlock.TextProperty, new ReflectionBinding("RemoteUnavailableLabel"));
                // The brush is looked up as a resource observable, so the colour follows the
                // resource if it is replaced later, instead of being read once.
                remoteUnavailableText.Bind(TextBlock.ForegroundProperty, remoteUnavailableText.GetResourceObservable("MggRemovedBrush"));
                remoteUnavailableText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("RemoteUnavailableLabel")
                {
                    Converter = ObjectConverters.IsNotNull,
                });

                var dirtyText = new TextBlock();
                statusRow.Children.Add(dirtyText);
                var dirtyLabel = new TrExtension("GerritCherryPickDirty").ProvideValue(param);
                // The extension may yield a binding, which is attached as-is, or a plain value. A
                // value that is not a string leaves Text null, because the as-cast fails.
                if (dirtyLabel is BindingBase dirtyBinding)
                    dirtyText.Bind(TextBlock.TextProperty, dirtyBinding);
                else
                    dirtyText.Text = dirtyLabel as string;
                dirtyText.Classes.Add("muted");
                // IsDirty drives visibility directly, so the label's text never depends on the
                // row's data.
                dirtyText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDirty"));

                var interruptText = new TextBlock();
                statusRow.Children.Add(interruptText);
                interruptText.Bind(TextBlock.TextProperty, new ReflectionBinding("InterruptLabel"));
                interruptText.Classes.Add("muted");
                // Visibility follows the separate IsInterrupted flag rather than whether
                // InterruptLabel is null.
                interruptText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsInterrupted"));

                return root;
            }
        }
    }
}

#pragma warning restore 1591
