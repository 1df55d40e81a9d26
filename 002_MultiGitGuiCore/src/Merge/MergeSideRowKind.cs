/*
 * Marks a row of a side-by-side merge view as context or conflict.
 */
namespace MultiGitGui.Core.Merge;

public enum MergeSideRowKind
{
    Context,
    Conflict
}
