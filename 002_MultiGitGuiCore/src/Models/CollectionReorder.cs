namespace MultiGitGui.Core.Models;

/// <summary>
/// Applies a drag-to-reorder gesture to a list. Pure collection logic, no UI types,
/// so the rule that decides what "a real move" means stays unit-testable.
/// </summary>
public static class CollectionReorder
{
    /// <summary>Whether the gesture would actually change anything.</summary>
    public static bool WouldChange(int fromIndex, int insertIndex)
    {
        // Negative indexes are treated as "no gesture" rather than an error.
        if (fromIndex < 0 || insertIndex < 0)
        {
            return false;
        }

        // Dropped onto the row's own cell, or straight back onto the same gap.
        if (fromIndex == insertIndex || fromIndex + 1 == insertIndex)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Moves the item at <paramref name="fromIndex"/> so it sits at
    /// <paramref name="insertIndex"/>, expressed as a gap between existing rows
    /// (index i is the gap above row i, index Count is the gap below the last row).
    /// </summary>
    /// <returns>True when the collection changed.</returns>
    public static bool Move<T>(IList<T> list, int fromIndex, int insertIndex)
    {
        ArgumentNullException.ThrowIfNull(list);

        // Out-of-range indexes return false instead of throwing, so a stale drag index is ignored.
        if (fromIndex < 0 || fromIndex >= list.Count)
        {
            return false;
        }

        if (insertIndex < 0 || insertIndex > list.Count)
        {
            return false;
        }

        if (!WouldChange(fromIndex, insertIndex))
        {
            return false;
        }

        var item = list[fromIndex];
        list.RemoveAt(fromIndex);

        // A gap expressed against the list as it was is one past the removed item
        // everywhere after it.
        if (insertIndex > fromIndex)
        {
            insertIndex--;
        }

        list.Insert(insertIndex, item);
        return true;
    }
}
