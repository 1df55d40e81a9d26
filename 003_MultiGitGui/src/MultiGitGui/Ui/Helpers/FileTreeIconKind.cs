namespace MultiGitGui.Ui.Helpers;

/// <summary>The icon a file tree row shows; see <see cref="FileTreeIcons.KindForNode"/>.</summary>
public enum FileTreeIconKind
{
    GenericFile,
    FolderClosed,
    FolderOpen,
    Code,
    Config,
    Document,
    Image,
    Git,
    Lock,
    Project,
    Shell,
    Data,
    Archive,
    Font,
    Certificate,
    Media,
    Executable,
}
