/*
 * Backs a stash dialog that collects an optional message and a keep-index flag and closes with a
 * StashRequest. It also defines a checkable row for a clean candidate and a result record that
 * pairs a CleanRequest with the paths grouped per repository.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Git;
using MultiGitGui.Ui.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class StashDialogViewModel : DialogViewModelBase<StashRequest>
{
    private readonly int _inclusionCount;

    [ObservableProperty]
    [NotNull]
    private string _message = string.Empty;

    [ObservableProperty]
    private bool _keepIndex;

    public StashDialogViewModel(ILocalizationService localization, int inclusionCount = 0)
    {
        Localization = localization;
        _inclusionCount = inclusionCount;
    }

    public ILocalizationService Localization { get; }

    /// <summary>
    /// The count only feeds this summary text and never reaches the request.
    /// </summary>
    public string InclusionSummary => Localization.Format("StashInclusionCount", _inclusionCount);

    [RelayCommand]
    private void Accept() => Close(new StashRequest
    {
        Message = string.IsNullOrWhiteSpace(Message) ? null : Message.Trim(),
        KeepIndex = KeepIndex,
        Paths = Array.Empty<string>(),
        IncludeUntracked = false,
        IncludeIgnored = false
    });
}

public sealed partial class CleanCandidateViewModel : ObservableObject
{
    /// <summary>
    /// Candidates start checked, so every listed path is included until the user unticks it.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked = true;

    public required string RepositoryName { get; init; }
    public required string RepositoryPath { get; init; }
    public required string Path { get; init; }
}

public sealed record CleanResult(CleanRequest Request, IReadOnlyDictionary<string, IReadOnlyList<string>> PathsByRepository);
