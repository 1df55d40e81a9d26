using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    public partial class AddWorktreeView
    {
        private partial class MergeDialogClosure
        {
            // The preview-row cells (RevisionPreviewRowViewModel) the merge and rebase dialogs
            // share: repository, commit, state and skip.

            private static object BuildRepositoryCell(IServiceProvider serviceProvider) => TextCell("RepositoryName", mono: false);

            private static object BuildCommitCell(IServiceProvider serviceProvider) => TextCell("ShortId", mono: true);

            private static object BuildStateCell(IServiceProvider serviceProvider) => TextCell("Plan", mono: false);

            /// <summary>
            /// The skip checkbox edits the row directly, so toggling it changes the preview row
            /// before the dialog is accepted.
            /// </summary>
            private static object BuildSkipCell(IServiceProvider serviceProvider)
            {
                var skip = new CheckBox
                {
                    Margin = new Thickness(8, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // TwoWay is set explicitly so a click writes Skip back to the row view model.
                skip.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("Skip") { Mode = BindingMode.TwoWay });
                return skip;
            }

            /// <summary>A trimmed text with the whole value as its tooltip.</summary>
            private static Control TextCell(string path, bool mono)
            {
                var text = new TextBlock
                {
                    Margin = new Thickness(6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                if (mono)
                    text.Classes.Add("mono");
                text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
                // A transparent background makes the whole border hit-testable, so the tooltip
                // shows anywhere in the cell, not only over the glyphs.
                var border = new Border { Background = Brushes.Transparent, Child = text };
                border.Bind(ToolTip.TipProperty, new ReflectionBinding(path));
                return border;
            }
        }
    }
}
