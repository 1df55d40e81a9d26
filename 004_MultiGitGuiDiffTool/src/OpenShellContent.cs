using Avalonia.Controls;
using Avalonia.Layout;
using MultiGitGui.Ui.Controls;

namespace MultiGitGui.DiffTool;

/// <summary>The content a tool window shows while its file is still being opened: a spinner.</summary>
internal static class OpenShellContent
{
    public static Control Create() => new Panel
    {
        Children =
        {
            new LoadingSpinner
            {
                IsActive = true,
                Width = 24,
                Height = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        },
    };
}
