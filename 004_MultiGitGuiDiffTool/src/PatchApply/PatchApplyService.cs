using MultiGitGui.Core.Git;
using MultiGitGui.Core.Git.Parsers;
using MultiGitGui.Core.Models;

namespace MultiGitGui.DiffTool.PatchApply;

/// <summary>Parses a patch file and applies it, whole or one file at a time, to a working tree with <c>git apply</c>.</summary>
public sealed class PatchApplyService
{
    private readonly GitCommandService _git;

    public PatchApplyService(GitCommandService git) => _git = git;

    public DiffDocument ParsePatch(string patchText) => UnifiedDiffParser.Parse(patchText);

    /// <summary>Applies only <paramref name="file"/>'s part of the patch, rebuilt from its parsed hunks.</summary>
    public Task<GitCommandResult> ApplyFileAsync(string repositoryPath, DiffFile file, CancellationToken cancellationToken) =>
        ApplyAllAsync(repositoryPath, PatchBuilder.BuildPatch(file, file.Hunks), cancellationToken);

    /// <summary>Applies the patch text exactly as loaded.</summary>
    public Task<GitCommandResult> ApplyAllAsync(string repositoryPath, string patchText, CancellationToken cancellationToken) =>
        _git.ApplyPatchAsync(repositoryPath, patchText, PatchBuilder.ApplyTarget.WorkingTree, PatchBuilder.ApplyDirection.Forward, cancellationToken);

    /// <summary>A document holding only <paramref name="file"/>, for a per-file preview.</summary>
    public static DiffDocument SingleFileDocument(DiffDocument document, DiffFile file) =>
        new() { Files = [file], RawPatch = PatchBuilder.BuildPatch(file, file.Hunks) };
}
