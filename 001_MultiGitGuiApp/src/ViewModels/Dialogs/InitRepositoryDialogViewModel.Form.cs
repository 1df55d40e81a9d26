/*
 * Collects the settings for creating a Git repository and closes with them as an
 * InitRepositoryResult. Directory and branch edits rerun Validate, which sets at most one Error
 * and refreshes CanAccept and the accept command. When an existing path is given, OnShownAsync
 * reads its init.defaultBranch setting in the background and may replace the suggested branch.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class InitRepositoryDialogViewModel : AsyncGitDialogViewModelBase<InitRepositoryResult>
{
    private readonly IDialogService _dialogs;
    private readonly IRepositoryMetadataSnapshotCache _metadata;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly IGitQueryService _queries;

    /// <summary>
    /// Path of an existing repository whose init.defaultBranch setting is read when the dialog is
    /// shown; may be null.
    /// </summary>
    private readonly string? _existingPath;

    public InitRepositoryDialogViewModel(
        IDialogService dialogs,
        IRepositoryMetadataSnapshotCache metadata,
        IRepositoryOperationScheduler scheduler,
        IGitQueryService queries,
        IReadOnlyList<(string Id, string Name)> projects,
        string? defaultProjectId,
        string? existingPath,
        ILocalizationService localization)
        : base(localization, dialogs)
    {
        _dialogs = dialogs;
        _metadata = metadata;
        _scheduler = scheduler;
        _queries = queries;
        _existingPath = existingPath;
        ProjectOptions = new ReadOnlyCollection<ProjectOption>(
            projects.Select(project => new ProjectOption(project.Id, project.Name)).ToList());
        // The selection falls back from the given default to the first project, then to null; with
        // projects A and B and no default, A is selected.
        _selectedProjectId = defaultProjectId ?? (projects.Count > 0 ? projects[0].Id : null);
    }

    public IReadOnlyList<ProjectOption> ProjectOptions { get; }

    /// <summary>
    /// Requires no validation error and a non-blank directory; a blank branch is allowed and means
    /// no branch is requested.
    /// </summary>
    public bool CanAccept =>
        Error is null && Directory.Trim().Length > 0 &&
        (Bare || InitialBranch.Trim().Length == 0 || GitValidation.ValidateBranchName(InitialBranch).IsValid);

    public override async Task OnShownAsync(CancellationToken cancellationToken)
    {
        var path = _existingPath;
        // A null or empty path leaves nothing to look up, so the branch keeps its default.
        if (path is not { Length: > 0 })
        {
            return;
        }

        await RunBackgroundAsync(async token =>
        {
            // Cancellation or any failure of the lookup is swallowed and leaves InitialBranch as
            // it was.
            try
            {
                var snapshot = await _metadata.GetOrRefreshAsync(
                        path,
                        RepositoryMetadataField.InitDefaultBranch,
                        query => _queries.GetConfigValueAsync(path, "init.defaultBranch", query),
                        token);
                var value = snapshot.Value;
                // The setting is applied only when it is non-blank, differs from the current
                // branch and InputVersion is still zero.
                if (!string.IsNullOrWhiteSpace(value) &&
                    !value.Equals(InitialBranch, StringComparison.Ordinal) &&
                    InputVersion == 0)
                {
                    InitialBranch = value.Trim();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        });
    }

    [ObservableProperty]
    private string _directory = string.Empty;

    [ObservableProperty]
    private string _initialBranch = "main";

    [ObservableProperty]
    private bool _bare;

    [ObservableProperty]
    private bool _createInitialCommit = true;

    [ObservableProperty]
    private bool _writeGitIgnore = true;

    [ObservableProperty]
    private string? _selectedProjectId;

    [ObservableProperty]
    private string? _error;

    partial void OnDirectoryChanged(string value) => Validate();
    partial void OnInitialBranchChanged(string value)
    {
        if (IsRefreshing)
        {
            MarkEdited();
        }

        Validate();
    }

    private void Validate()
    {
        Error = null;
        // The directory is checked first, so a missing directory hides any branch error.
        if (Directory.Trim().Length == 0)
        {
            Error = Localization.Get("InitDirectoryRequired");
        }
        else if (InitialBranch.Trim().Length > 0)
        {
            var branch = GitValidation.ValidateBranchName(InitialBranch);
            if (!branch.IsValid)
            {
                Error = branch.Error;
            }
        }

        // CanAccept is computed, so its change and the command's enabled state must be raised here
        // by hand.
        OnPropertyChanged(nameof(CanAccept));
        AcceptCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task BrowseAsync()
    {
        var path = await _dialogs.PickFolderAsync(Localization.Get("InitTargetDirectory"), Directory);
        // A cancelled or empty pick keeps the current directory; assigning Directory triggers
        // Validate.
        if (path is { Length: > 0 })
        {
            Directory = path;
        }
    }

    /// <summary>
    /// A blank branch becomes null, and both the initial commit and the .gitignore are forced off
    /// for bare repositories: Bare true with CreateInitialCommit true yields false.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAccept))]
    private void Accept() => Close(new InitRepositoryResult(
        Directory.Trim(),
        string.IsNullOrWhiteSpace(InitialBranch) ? null : InitialBranch.Trim(),
        Bare,
        SelectedProjectId,
        CreateInitialCommit && !Bare,
        WriteGitIgnore && !Bare));
}
