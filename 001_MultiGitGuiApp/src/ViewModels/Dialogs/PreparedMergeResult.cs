/*
 * Record pairing a merge request with its prepared operation over revision inspections, so both
 * travel together as one result.
 */
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed record PreparedMergeResult(
    MultiGitGui.Core.Git.MergeRequest Request,
    PreparedOperation<RevisionInspection> Prepared);
