using Avalonia;
using Avalonia.Controls;
using MultiGitGui.Ui.Helpers;

namespace MultiGitGui.Ui.Controls;

/// <summary>Shows the <see cref="FileTreeIcons"/> glyph of a file tree row's <see cref="Kind"/>.</summary>
public sealed class FileTreeIcon : TextBlock
{
    public static readonly StyledProperty<FileTreeIconKind> KindProperty =
        AvaloniaProperty.Register<FileTreeIcon, FileTreeIconKind>(nameof(Kind));

    static FileTreeIcon()
    {
        KindProperty.Changed.AddClassHandler<FileTreeIcon>(static (icon, _) => icon.Text = GlyphFor(icon.Kind));
    }

    public FileTreeIcon() => Text = GlyphFor(Kind);

    public FileTreeIconKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private static string GlyphFor(FileTreeIconKind kind) => kind switch
    {
        FileTreeIconKind.FolderClosed => FileTreeIcons.FolderClosed,
        FileTreeIconKind.FolderOpen => FileTreeIcons.FolderOpen,
        FileTreeIconKind.Code => FileTreeIcons.Code,
        FileTreeIconKind.Config => FileTreeIcons.Config,
        FileTreeIconKind.Document => FileTreeIcons.Document,
        FileTreeIconKind.Image => FileTreeIcons.Image,
        FileTreeIconKind.Git => FileTreeIcons.Git,
        FileTreeIconKind.Lock => FileTreeIcons.Lock,
        FileTreeIconKind.Project => FileTreeIcons.Project,
        FileTreeIconKind.Shell => FileTreeIcons.Shell,
        FileTreeIconKind.Data => FileTreeIcons.Data,
        FileTreeIconKind.Archive => FileTreeIcons.Archive,
        FileTreeIconKind.Font => FileTreeIcons.Font,
        FileTreeIconKind.Certificate => FileTreeIcons.Certificate,
        FileTreeIconKind.Media => FileTreeIcons.Media,
        FileTreeIconKind.Executable => FileTreeIcons.Executable,
        _ => FileTreeIcons.GenericFile,
    };
}
