/*
 * Bundles a prepared push operation over plan items with its push request.
 */
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed record PushPlanResult(PreparedOperation<PushPlanItem> Operation, PushRequest Request);
