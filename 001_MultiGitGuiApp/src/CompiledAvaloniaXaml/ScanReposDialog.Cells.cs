using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    public partial class AddWorktreeView
    {
        private partial class AddWorktreeViewClosure
        {
            /// <summary>The scan grid's selection cell: the row's checkbox.</summary>
            private static object BuildScanSelectCell(IServiceProvider serviceProvider)
            {
                var checkBox = new CheckBox();
                checkBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsChecked"));
                checkBox.HorizontalAlignment = HorizontalAlignment.Center;
                checkBox.MinWidth = 0;
                return checkBox;
            }

            /// <summary>The scan grid's name cell.</summary>
            private static object BuildScanNameCell(IServiceProvider serviceProvider) => BuildTextCell("Name");

            /// <summary>The scan grid's branch cell.</summary>
            private static object BuildScanBranchCell(IServiceProvider serviceProvider) => BuildTextCell("Branch");

            /// <summary>The scan grid's path cell.</summary>
            private static object BuildScanPathCell(IServiceProvider serviceProvider) => BuildTextCell("Path");

            /// <summary>The scan grid's origin URL cell.</summary>
            private static object BuildScanOriginUrlCell(IServiceProvider serviceProvider) => BuildTextCell("OriginUrl");

            private static TextBlock BuildTextCell(string path)
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
                text.VerticalAlignment = VerticalAlignment.Center;
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                text.Margin = new Avalonia.Thickness(6, 0);
                return text;
            }
        }
    }
}
