using System;
using Avalonia.Controls;

namespace CompiledAvaloniaXaml;

public partial class AddWorktreeView
{
    private partial class DialogBuildClosure
    {
        /// <summary>The update dialog's changelog panel: the blocks stacked with a small gap.</summary>
        private static object BuildChangelogPanel(IServiceProvider serviceProvider) => new StackPanel { Spacing = 4 };
    }
}
