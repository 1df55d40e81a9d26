/*
 * Arranges repository entries into a forest in which each entry sits under the nearest other entry
 * whose path contains it. A first pass collects the entries by normalized path, and a second pass
 * looks for each entry's parent among them. Entries with no containing path become roots, and both
 * roots and children keep their input order.
 */
namespace MultiGitGui.Core.Models;

public sealed class RepositoryTreeNode
{
    public required RepositoryEntry Entry { get; init; }
    public List<RepositoryTreeNode> Children { get; } = [];
}

public static class RepositoryPathNesting
{
    public static List<RepositoryTreeNode> BuildTree(IReadOnlyList<RepositoryEntry> entries)
    {
        var nodes = new Dictionary<string, RepositoryTreeNode>(PathUtilities.PathComparer);
        var flat = new List<RepositoryTreeNode>(entries.Count);
        foreach (var entry in entries)
        {
            var normalized = PathUtilities.Normalize(entry.Path);
            // Entries whose normalized path is empty are dropped, and a repeat of an earlier path
            // under PathComparer is skipped, so the first entry for a path wins.
            if (normalized.Length == 0 || nodes.ContainsKey(normalized))
            {
                continue;
            }

            var node = new RepositoryTreeNode { Entry = entry };
            nodes.Add(normalized, node);
            flat.Add(node);
        }

        var roots = new List<RepositoryTreeNode>();
        foreach (var node in flat)
        {
            var path = PathUtilities.Normalize(node.Entry.Path);
            RepositoryTreeNode? parent = null;
            var bestLength = -1;
            // Every candidate is checked, and only a strictly longer containing path replaces the
            // current choice, so the nearest ancestor wins. For example, for /a/b/c with /a and
            // /a/b present, /a/b (length 4) beats /a (length 2).
            foreach (var (candidatePath, candidateNode) in nodes)
            {
                if (ReferenceEquals(candidateNode, node)
                    || candidatePath.Length <= bestLength
                    || !PathUtilities.IsInside(candidatePath, path))
                {
                    continue;
                }

                bestLength = candidatePath.Length;
                parent = candidateNode;
            }

            if (parent is null)
            {
                roots.Add(node);
            }
            else
            {
                parent.Children.Add(node);
            }
        }

        return roots;
    }
}
