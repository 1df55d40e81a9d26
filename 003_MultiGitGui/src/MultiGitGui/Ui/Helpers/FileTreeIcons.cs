/*
 * Maps a tree node to a short text icon. Directories get an open or closed folder mark. Files are
 * classified first by exact name (git, lock, config and document names), then by extension through
 * case-insensitive sets, and otherwise get the generic mark. KindForNode runs the same
 * classification and maps the returned string to a FileTreeIconKind, so the string constants also
 * serve as switch keys and the two methods cannot disagree. The order of the checks in ForNode
 * decides any name or extension listed in more than one set.
 */
namespace MultiGitGui.Ui.Helpers;

using StringComparer = System.StringComparer;
using Path = System.IO.Path;

/// <summary>
/// Stable ASCII / basic icon toten for bestanden en mappen.
/// </summary>
public static class FileTreeIcons
{
    /// <summary>
    /// Each constant is distinct, which KindForNode relies on: a shared value would make its switch
    /// map two icons to the same kind.
    /// </summary>
    public const string FolderClosed = ">";
    public const string FolderOpen = "v";
    public const string GenericFile = ".";
    public const string Code = "</>";
    /// <summary>
    /// The trailing U+FE0E variation selector asks for the text rather than the emoji presentation
    /// of the gear.
    /// </summary>
    public const string Config = "⚙\uFE0E";
    public const string Document = "Aa";
    public const string Image = "[ ]";
    public const string Git = "G";
    public const string Lock = "L";
    public const string Project = "[P]";
    public const string Shell = "$";
    public const string Data = "▦";
    public const string Archive = "[+]";
    public const string Font = "F";
    public const string Certificate = "◇";
    public const string Media = "♪";
    public const string Executable = "X";

    /// <summary>
    /// Entries include the leading dot because they are matched against Path.GetExtension output.
    /// For a dot-prefixed name such as ".editorconfig" that output is the whole name, which is why
    /// such names work as extension entries.
    /// </summary>
    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".fs", ".vb", ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", ".py", ".pyi", ".java", ".kt", ".kts",
        ".go", ".rs", ".rb", ".php", ".swift", ".m", ".mm", ".c", ".h", ".cpp", ".hpp", ".cc", ".cxx", ".cshtml",
        ".razor", ".vue", ".svelte", ".dart", ".lua", ".r", ".scala", ".groovy", ".pl", ".pm", ".ex", ".exs",
        ".erl", ".hs", ".ml", ".clj", ".sql"
    };

    private static readonly HashSet<string> ConfigExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".json", ".jsonc", ".json5", ".xml", ".xaml", ".axaml", ".yml", ".yaml", ".toml", ".ini", ".cfg",
        ".conf", ".config", ".props", ".targets", ".editorconfig", ".npmrc", ".prettierrc", ".eslintrc"
    };

    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".markdown", ".txt", ".rst", ".adoc", ".asciidoc", ".rtf", ".pdf", ".doc", ".docx", ".odt",
        ".csv", ".tsv", ".log"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".svg", ".webp", ".ico", ".bmp", ".tif", ".tiff", ".avif", ".heic", ".psd"
    };

    private static readonly HashSet<string> ShellExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".sh", ".bash", ".zsh", ".fish", ".ps1", ".psm1", ".psd1", ".bat", ".cmd", ".command"
    };

    private static readonly HashSet<string> ProjectExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".sln", ".csproj", ".fsproj", ".vbproj", ".vcxproj", ".proj", ".gradle", ".pom", ".cabal", ".gemspec"
    };

    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".nupkg", ".vsix"
    };

    private static readonly HashSet<string> DataExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".db", ".sqlite", ".sqlite3", ".parquet", ".avro", ".bin", ".dat"
    };

    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".ogg", ".m4a", ".aac", ".mp4", ".mkv", ".mov", ".avi", ".webm"
    };

    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".so", ".dylib", ".app", ".msi", ".bin"
    };

    /// <summary>
    /// The name sets are matched against the whole file name and are checked before any extension
    /// set, so they win. For example, "cmakelists.txt" becomes Config through ConfigNames, although
    /// ".txt" alone would give Document.
    /// </summary>
    private static readonly HashSet<string> DocumentNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "readme", "readme.md", "license", "license.md", "copying", "changelog", "changelog.md", "notice", "authors"
    };

    private static readonly HashSet<string> GitNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".gitignore", ".gitattributes", ".gitmodules", ".gitkeep", ".git-blame-ignore-revs"
    };

    private static readonly HashSet<string> LockNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "package-lock.json", "yarn.lock", "pnpm-lock.yaml", "Cargo.lock", "Gemfile.lock", "poetry.lock",
        "composer.lock", "bun.lockb", "packages.lock.json"
    };

    private static readonly HashSet<string> ConfigNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "dockerfile", "containerfile", "makefile", "cmakelists.txt", "rakefile", "gemfile", "procfile", "vagrantfile",
        ".env", ".env.local", ".env.development", ".env.production", "appsettings.json", "appsettings.development.json",
        "directory.build.props", "directory.packages.props", "nuget.config", "global.json", "package.json", "tsconfig.json",
        "jsconfig.json"
    };

    /// <summary>
    /// Returns the display icon string for a tree node.
    /// </summary>
    public static string ForNode(string name, bool isDirectory, bool isExpanded = false)
    {
        // Directories are decided before the name is inspected, so a null or empty directory name
        // still gets a folder icon.
        if (isDirectory)
        {
            return isExpanded ? FolderOpen : FolderClosed;
        }

        if (string.IsNullOrEmpty(name))
        {
            return GenericFile;
        }

        // Git names are checked first, so a name in GitNames never reaches the later lock, config
        // or extension checks.
        if (GitNames.Contains(name))
        {
            return Git;
        }

        // The suffix test catches any "*.lock" name not in the list, such as "flake.lock".
        // "bun.lockb" does not end in ".lock", so it matches only through the list.
        if (LockNames.Contains(name) || name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
        {
            return Lock;
        }

        if (ConfigNames.Contains(name))
        {
            return Config;
        }

        if (DocumentNames.Contains(name))
        {
            return Document;
        }

        // GetExtension takes the text from the last dot. For example, "backup.tar.gz" yields ".gz"
        // and ends as Archive.
        var ext = Path.GetExtension(name);
        if (ext.Length > 0)
        {
            if (CodeExtensions.Contains(ext))
            {
                return Code;
            }

            if (ConfigExtensions.Contains(ext))
            {
                return Config;
            }

            if (DocumentExtensions.Contains(ext))
            {
                return Document;
            }

            if (ImageExtensions.Contains(ext))
            {
                return Image;
            }

            if (MediaExtensions.Contains(ext))
            {
                return Media;
            }

            // ".bin" appears in both ExecutableExtensions and DataExtensions. Because this check
            // comes first, "firmware.bin" returns Executable.
            if (ExecutableExtensions.Contains(ext))
            {
                return Executable;
            }

            if (ShellExtensions.Contains(ext))
            {
                return Shell;
            }

            if (ProjectExtensions.Contains(ext))
            {
                return Project;
            }

            if (ArchiveExtensions.Contains(ext))
            {
                return Archive;
            }

            if (DataExtensions.Contains(ext))
            {
                return Data;
            }

            // Unlike the HashSet lookups, these constant patterns compare case-sensitively.
            // "FONT.TTF" does not match here and ends as GenericFile.
            if (ext is ".ttf" or ".otf" or ".woff" or ".woff2" or ".eot")
            {
                return Font;
            }

            if (ext is ".pem" or ".crt" or ".cer" or ".pfx" or ".p12" or ".key")
            {
                return Certificate;
            }
        }

        // Dotfiles zonder extensie (.bashrc, .zshrc)
        if (name.StartsWith(".", StringComparison.Ordinal) && ext.Length == 0)
        {
            return Config;
        }

        return GenericFile;
    }

    /// <summary>
    /// Vertaalt het teksticoon naar een icon-kind.
    /// </summary>
    public static FileTreeIconKind KindForNode(string name, bool isDirectory, bool isExpanded = false) =>
        ForNode(name, isDirectory, isExpanded) switch
        {
            FolderClosed => FileTreeIconKind.FolderClosed,
            FolderOpen => FileTreeIconKind.FolderOpen,
            Code => FileTreeIconKind.Code,
            Config => FileTreeIconKind.Config,
            Document => FileTreeIconKind.Document,
            Image => FileTreeIconKind.Image,
            Git => FileTreeIconKind.Git,
            Lock => FileTreeIconKind.Lock,
            Project => FileTreeIconKind.Project,
            Shell => FileTreeIconKind.Shell,
            Data => FileTreeIconKind.Data,
            Archive => FileTreeIconKind.Archive,
            Font => FileTreeIconKind.Font,
            Certificate => FileTreeIconKind.Certificate,
            Media => FileTreeIconKind.Media,
            Executable => FileTreeIconKind.Executable,
            _ => FileTreeIconKind.GenericFile,
        };
}
