using System.Globalization;
using MultiGitGui.Core.Gerrit;

namespace MultiGitGui.App.ViewModels.Gerrit;

/// <summary>The current patch set of a change and the ref it can be fetched from.</summary>
public static class GerritPatchSetRef
{
    /// <summary>
    /// Resolves the current revision's patch set number and its ref, built as
    /// <c>refs/changes/NN/N/P</c> when the server sent none. False when the current revision is
    /// unknown.
    /// </summary>
    public static bool TryResolve(GerritChangeInfo info, out int patchSet, out string? refName)
    {
        patchSet = 0;
        refName = null;
        if (info.CurrentRevision is not { Length: > 0 } current
            || info.Revisions is null
            || !info.Revisions.TryGetValue(current, out GerritRevisionInfo? revision)
            || revision.Number <= 0)
        {
            return false;
        }

        patchSet = revision.Number;
        refName = string.IsNullOrEmpty(revision.Ref)
            ? string.Create(CultureInfo.InvariantCulture, $"refs/changes/{info.Number % 100:D2}/{info.Number}/{patchSet}")
            : revision.Ref;
        return true;
    }
}
