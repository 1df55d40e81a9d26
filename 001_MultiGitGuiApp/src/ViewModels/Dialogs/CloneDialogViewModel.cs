using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Git;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>Result of the clone dialog: one request per URL plus whether to add the clones to the project.</summary>
/// <param name="Requests">The clones to run.</param>
/// <param name="AddToProject">Whether successful clones are added to the project.</param>
public sealed record CloneDialogResult(
    IReadOnlyList<CloneRequest> Requests,
    bool AddToProject);

/// <summary>
/// Dialog for cloning repositories: one target directory applies to every URL, each clone lands in a
/// subdirectory named after its repository. Knows nothing about concrete dialog types or application
/// actions.
/// </summary>
public sealed partial class CloneDialogViewModel : DialogViewModelBase<CloneDialogResult>
{
    private readonly IDialogService _dialogs;

    /// <param name="dialogs">The dialog service used for the folder picker.</param>
    /// <param name="initialTargetDirectory">The directory the clones are created in.</param>
    /// <param name="canAddToProject">Whether a project is open (the add option is meaningless otherwise).</param>
    /// <param name="localization">The localization service.</param>
    public CloneDialogViewModel(
        IDialogService dialogs,
        string initialTargetDirectory,
        bool canAddToProject,
        ILocalizationService localization)
    {
        _dialogs = dialogs;
        Localization = localization;
        CanAddToProject = canAddToProject;
        _addToProject = canAddToProject;
        _targetDirectory = initialTargetDirectory ?? string.Empty;
    }

    /// <summary>Gets the localization service.</summary>
    public ILocalizationService Localization { get; }

    /// <summary>Gets whether a project is open, so the add-to-project option can apply.</summary>
    public bool CanAddToProject { get; }

    /// <summary>Gets the number of URL lines currently entered.</summary>
    public int UrlCount => ParseUrls().Count;

    /// <summary>Gets whether the dialog can clone: at least one URL, a target directory and no error.</summary>
    public bool CanClone => UrlCount > 0 && TargetDirectory.Trim().Length > 0 && Error is null;

    [ObservableProperty]
    private string _urls = string.Empty;

    [ObservableProperty]
    private string _targetDirectory;

    [ObservableProperty]
    private string _branch = string.Empty;

    [ObservableProperty]
    private string _depth = string.Empty;

    [ObservableProperty]
    private bool _recurseSubmodules;

    [ObservableProperty]
    private bool _bare;

    [ObservableProperty]
    private bool _addToProject;

    [ObservableProperty]
    private string? _error;

    partial void OnUrlsChanged(string value) => Revalidate();

    partial void OnTargetDirectoryChanged(string value) => Revalidate();

    partial void OnDepthChanged(string value) => Revalidate();

    private void Revalidate()
    {
        // Empty depth is valid and means no depth limit; otherwise it must be a positive integer.
        // int.Parse is only reached once TryParse has succeeded.
        Error = Depth.Trim().Length > 0 && !int.TryParse(Depth.Trim(), out _)
            ? Localization.Get("CloneDepth")
            : Depth.Trim().Length > 0 && int.Parse(Depth.Trim()) <= 0
                ? Localization.Get("CloneDepth")
                : null;
        // UrlCount and CanClone are computed, so their changes must be raised by hand, and the
        // command re-queried, or the clone button keeps a stale state.
        OnPropertyChanged(nameof(UrlCount));
        OnPropertyChanged(nameof(CanClone));
        CloneCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task BrowseAsync()
    {
        var picked = await _dialogs.PickFolderAsync(Localization.Get("CloneTargetDirectory"), TargetDirectory);
        // A null or empty result leaves the current directory unchanged.
        if (!string.IsNullOrEmpty(picked))
        {
            TargetDirectory = picked;
        }
    }

    /// <summary>Splits the URL box content into its non-empty trimmed lines.</summary>
    private List<string> ParseUrls() =>
        Urls.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    [RelayCommand(CanExecute = nameof(CanClone))]
    private void Clone()
    {
        var targetDirectory = TargetDirectory.Trim();
        // Revalidate already rejects bad input, so this only turns an empty depth into null.
        int? depth = int.TryParse(Depth.Trim(), out var parsedDepth) && parsedDepth > 0 ? parsedDepth : null;
        var requests = new List<CloneRequest>();
        foreach (var url in ParseUrls())
        {
            // URLs ending in the same repository name map to the same target directory.
            var directoryName = DeriveDirectoryName(url);
            requests.Add(new CloneRequest
            {
                Url = url,
                TargetDirectory = Path.Combine(targetDirectory, directoryName),
                Branch = Branch.Trim().Length == 0 ? null : Branch.Trim(),
                Depth = depth,
                RecurseSubmodules = RecurseSubmodules,
                Bare = Bare
            });
        }

        // The AND keeps the flag false whenever no project is open.
        Close(new CloneDialogResult(requests, AddToProject && CanAddToProject));
    }

    /// <summary>
    /// Derives the checkout directory name from a clone URL: the last path segment (or the part after
    /// a scp-style <c>:</c>) without a trailing <c>.git</c> and with invalid file name characters
    /// replaced.
    /// </summary>
    /// <param name="url">The clone URL.</param>
    internal static string DeriveDirectoryName(string url)
    {
        var trimmed = url.TrimEnd('/');
        // Treating ':' as a separator covers scp-style URLs, e.g. "git@host:team/app.git" gives
        // "app.git" and "git@host:app.git" also gives "app.git".
        var slash = trimmed.LastIndexOfAny(['/', ':']);
        var name = slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
        if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            // Cuts exactly the four characters of ".git" in any case, so "App.GIT" becomes "App".
            name = name[..^4];
        }

        // The invalid set is platform-dependent, so the same URL can give different names on
        // different systems.
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '-');
        }

        // Falls back when nothing is left, e.g. for "host:" or a bare ".git".
        return name.Length == 0 ? "repository" : name;
    }
}
