using System.Diagnostics.CodeAnalysis;

namespace MultiGitGui.Core.Gerrit;

/// <summary>
/// The current patch set of a change and the ref it is fetched by, for example
/// <c>refs/changes/45/12345/3</c>.
/// </summary>
public static class GerritPatchSetRef
{
    /// <summary>
    /// False when the change came without its current revision. A revision without a ref gets the
    /// one Gerrit always uses: the change number's last two digits, the number, the patch set.
    /// </summary>
    public static bool TryResolve(GerritChangeInfo info, out int patchSet, [NotNullWhen(true)] out string? refName)
    {
        patchSet = 0;
        refName = null;
        if (info.CurrentRevision is not { Length: > 0 } current
            || info.Revisions?.GetValueOrDefault(current) is not { Number: > 0 } revision)
        {
            return false;
        }

        patchSet = revision.Number;
        refName = string.IsNullOrWhiteSpace(revision.Ref)
            ? $"refs/changes/{info.Number % 100:D2}/{info.Number}/{patchSet}"
            : revision.Ref;
        return true;
    }
}
