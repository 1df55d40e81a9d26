/*
 * Holds the state of the apply-patch panel. LoadPatch parses the patch text into a document, fills
 * Files and selects the first entry, and that selection change drives a single-file preview in
 * DiffViewModel. Two commands apply either the selected file or the whole raw patch through
 * PatchApplyService, and both go through ApplyCoreAsync. ApplyCoreAsync sets IsApplying for the
 * duration of the call, which disables both commands, and reports the outcome in StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.DiffTool;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.DiffTool.PatchApply;

/// <summary>Selectable files from a patch with individual or batch apply.</summary>
public sealed record PatchFileItem(DiffFile File)
{
    /// <summary>Display path.</summary>
    public string DisplayPath => File.DisplayPath;

    /// <summary>Compact +/− line counts.</summary>
    public string Stats => $"+{File.Additions} −{File.Deletions}";
}

/// <summary>Apply-patch panel state.</summary>
public sealed partial class PatchApplyViewModel : ObservableObject
{
    private readonly PatchApplyService _service;
    private readonly ILocalizationService _localization;
    private readonly string _repositoryPath;
    /// <summary>
    /// Null until LoadPatch runs and again after ClearPatch; CanApply and UpdatePreview both treat
    /// null as no patch.
    /// </summary>
    private DiffDocument? _document;
    /// <summary>
    /// The unparsed text is kept because applying all hands the whole patch text to the service
    /// rather than the parsed files.
    /// </summary>
    private string _rawPatch = string.Empty;

    public PatchApplyViewModel(
        string repositoryPath,
        ILocalizationService localization,
        PatchApplyService service,
        DiffViewModel diffViewModel)
    {
        _repositoryPath = repositoryPath;
        _localization = localization;
        _service = service;
        DiffViewModel = diffViewModel;
        Files = [];
    }

    /// <summary>Patch files for the selection list.</summary>
    public ObservableCollection<PatchFileItem> Files { get; }

    /// <summary>Per-file preview.</summary>
    public DiffViewModel DiffViewModel { get; }

    /// <summary>Parsed patch document.</summary>
    public DiffDocument? Document => _document;

    /// <summary>Whether apply actions are enabled.</summary>
    public bool CanApply => _document is not null && !_document.Files.IsEmpty && !IsApplying;

    /// <summary>Raised after the preview of the selected file is shown.</summary>
    public event EventHandler? PreviewShown;

    public void LoadPatch(string path, string patchText)
    {
        PatchFilePath = path;
        _rawPatch = patchText;
        _document = _service.ParsePatch(patchText);
        // Files is rebuilt from scratch, so no entry from an earlier patch survives a reload.
        Files.Clear();
        foreach (var file in _document.Files)
        {
            Files.Add(new PatchFileItem(file));
        }

        // Assigning the selection triggers OnSelectedFileChanged, which renders the preview; for
        // an empty patch the selection becomes null and the status shows the empty-patch text
        // instead.
        SelectedFile = Files.FirstOrDefault();
        StatusMessage = Files.Count == 0 ? _localization.Get("DiffToolApplyPatchEmpty") : null;
        // CanApply is computed with no change notification, so both commands must be told to
        // re-query it after the document changes.
        ApplyCurrentCommand.NotifyCanExecuteChanged();
        ApplyAllCommand.NotifyCanExecuteChanged();
    }

    public void ClearPatch()
    {
        PatchFilePath = null;
        _rawPatch = string.Empty;
        _document = null;
        Files.Clear();
        SelectedFile = null;
        StatusMessage = null;
        // Shown directly because assigning null to a SelectedFile that is already null raises no
        // change and would skip UpdatePreview.
        DiffViewModel.ShowNotice(_localization.Get("DiffNoPreview"));
        ApplyCurrentCommand.NotifyCanExecuteChanged();
        ApplyAllCommand.NotifyCanExecuteChanged();
    }

    private void UpdatePreview()
    {
        if (_document is null || SelectedFile is null)
        {
            DiffViewModel.ShowNotice(_localization.Get("DiffNoPreview"));
            return;
        }

        // Only the selected file is previewed: the service cuts a one-file document out of the
        // full patch, and it is shown as a working-tree diff of this repository.
        var single = PatchApplyService.SingleFileDocument(_document, SelectedFile.File);
        DiffViewModel.Show(single, new DiffLoadContext
        {
            RepositoryPath = _repositoryPath,
            Scope = Core.Git.DiffScope.WorkingTree
        });
        // Raised only after Show, not when the no-preview notice is used.
        PreviewShown?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand(CanExecute = nameof(CanApplyCurrent))]
    private async Task ApplyCurrentAsync(CancellationToken cancellationToken)
    {
        if (SelectedFile is null) return;
        // SelectedFile is read again when the delegate runs inside ApplyCoreAsync, after the null
        // check above.
        await ApplyCoreAsync(() => _service.ApplyFileAsync(_repositoryPath, SelectedFile.File, cancellationToken),
            _localization.Get("DiffToolApplyPatchApplyFileOk"), cancellationToken);
    }

    private bool CanApplyCurrent() => CanApply && SelectedFile is not null;

    [RelayCommand(CanExecute = nameof(CanApplyAllCommand))]
    private async Task ApplyAllAsync(CancellationToken cancellationToken)
    {
        // Applies the original patch text in one call, whichever file is selected.
        await ApplyCoreAsync(() => _service.ApplyAllAsync(_repositoryPath, _rawPatch, cancellationToken),
            _localization.Get("DiffToolApplyPatchApplyOk"), cancellationToken);
    }

    private bool CanApplyAllCommand() => CanApply;

    private async Task ApplyCoreAsync(
        Func<Task<Core.Git.GitCommandResult>> apply,
        string successMessage,
        CancellationToken cancellationToken)
    {
        // Raising IsApplying disables both commands through OnIsApplyingChanged until the finally
        // block clears it; any previous message is cleared as well.
        IsApplying = true;
        StatusMessage = null;
        try
        {
            var result = await apply();
            // A failed git result throws nothing and is reported as the localized error header
            // followed by the failure summary on the next line.
            if (!result.Succeeded)
            {
                StatusMessage = _localization.Get("DiffToolApplyPatchApplyError") + Environment.NewLine + result.FailureSummary;
                return;
            }

            StatusMessage = successMessage;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // user cancelled
        }
        catch (Exception ex)
        {
            // A cancellation not requested through this command's token lands here and is reported
            // like any other error.
            StatusMessage = _localization.Get("DiffToolApplyPatchApplyError") + Environment.NewLine + ex.Message;
        }
        finally
        {
            // Reset on every path, including cancellation, so the commands are enabled again.
            IsApplying = false;
        }
    }

    [ObservableProperty]
    private PatchFileItem? _selectedFile;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isApplying;

    [ObservableProperty]
    private string? _patchFilePath;

    partial void OnSelectedFileChanged(PatchFileItem? value)
    {
        UpdatePreview();
    }

    partial void OnIsApplyingChanged(bool value)
    {
        ApplyCurrentCommand.NotifyCanExecuteChanged();
        ApplyAllCommand.NotifyCanExecuteChanged();
    }
}
