/*
 * Assigns drawing lanes and colors to commits fed one at a time, children before parents, and
 * returns one row per commit with its node lane, width and line segments. Append reads and updates
 * shared lane state: a slot holds the id of the commit expected next in that column, so a parent
 * reserved by one row is found when that parent's own row arrives. The builder keeps this state
 * between calls, so call Reset before drawing a different commit list.
 */
using System.Collections.Immutable;
using MultiGitGui.Core.Models;

namespace MultiGitGui.Core.Git;

public enum GraphSegmentKind
{
    Vertical,
    ToNode,
    FromNode,
}

public sealed record GraphSegment(
    int FromLane,
    int ToLane,
    GraphSegmentKind Kind,
    int ColorIndex);

public sealed record CommitGraphRow(
    int NodeLane,
    int LaneCount,
    int ColorIndex,
    bool IsMerge,
    ImmutableArray<GraphSegment> Segments);

/// <summary>
/// Lane assignment for a commit list ordered children-before-parents.
/// </summary>
public sealed class CommitGraphBuilder
{
    /// <summary>
    /// Color indices wrap: the ninth fresh color is 0 again.
    /// </summary>
    private const int ColorCount = 8;
    /// <summary>
    /// _lanes and _laneColors are parallel lists that AllocateEmptyLane, SetLane and
    /// TrimTrailingEmptyLanes always grow or shrink together; a null slot is a free column.
    /// </summary>
    private readonly List<string?> _lanes = [];
    private readonly List<int> _laneColors = [];
    private readonly Dictionary<string, int> _commitColors = new(StringComparer.Ordinal);
    private int _nextColor;

    public void Reset()
    {
        _lanes.Clear();
        _laneColors.Clear();
        _commitColors.Clear();
        _nextColor = 0;
    }

    public CommitGraphRow Append(CommitInfo commit)
    {
        ArgumentNullException.ThrowIfNull(commit);

        // A lane found here was reserved when a child row listed this commit as a parent; if none
        // is found, the commit starts a new column.
        var nodeLane = IndexOfLane(commit.Id);
        if (nodeLane < 0)
        {
            nodeLane = AllocateEmptyLane();
            var branchColor = _commitColors.TryGetValue(commit.Id, out var knownColor)
                ? knownColor
                : AllocateColor();
            SetLane(nodeLane, commit.Id, branchColor);
            _commitColors[commit.Id] = branchColor;
        }

        var nodeColor = _laneColors[nodeLane];
        _commitColors[commit.Id] = nodeColor;

        // Verticals are collected before the node lane is freed, so the node's own column gets a
        // vertical segment too.
        var segments = ImmutableArray.CreateBuilder<GraphSegment>();
        for (var i = 0; i < _lanes.Count; i++)
        {
            if (_lanes[i] is not null)
            {
                segments.Add(new GraphSegment(i, i, GraphSegmentKind.Vertical, _laneColors[i]));
            }
        }

        // The node lane is freed so the first parent can continue in it, or a later new parent can
        // reuse it.
        _lanes[nodeLane] = null;

        var parents = commit.ParentIds;
        for (var i = 0; i < parents.Length; i++)
        {
            var parentId = parents[i];
            var existingLane = IndexOfLane(parentId);
            if (existingLane >= 0)
            {
                if (existingLane != nodeLane)
                {
                    // The first parent's line keeps the node color; another parent's line takes
                    // the color of the lane already waiting for it.
                    var mergeColor = i == 0 ? nodeColor : _laneColors[existingLane];
                    segments.Add(new GraphSegment(nodeLane, existingLane, GraphSegmentKind.ToNode, mergeColor));
                }
                else
                {
                    // Reached only when an earlier parent in this loop refilled the node lane with
                    // the same id, for example a repeated parent id.
                    SetLane(nodeLane, parentId, nodeColor);
                    _commitColors[parentId] = nodeColor;
                }

                continue;
            }

            if (i == 0)
            {
                SetLane(nodeLane, parentId, nodeColor);
                _commitColors[parentId] = nodeColor;
                continue;
            }

            // Each further parent not yet tracked opens the lowest free lane, which can be the
            // node lane, with a fresh color.
            var parentLane = AllocateEmptyLane();
            var parentColor = AllocateColor();
            SetLane(parentLane, parentId, parentColor);
            _commitColors[parentId] = parentColor;
            segments.Add(new GraphSegment(nodeLane, parentLane, GraphSegmentKind.FromNode, parentColor));
        }

        // Width is measured before trimming, so a parentless commit in lane 3 still yields a row
        // with 4 lanes.
        var laneCount = Math.Max(nodeLane + 1, _lanes.Count);
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            laneCount = Math.Max(laneCount, Math.Max(segment.FromLane, segment.ToLane) + 1);
        }

        TrimTrailingEmptyLanes();
        return new CommitGraphRow(nodeLane, Math.Max(1, laneCount), nodeColor, commit.IsMerge, segments.ToImmutable());
    }

    private int IndexOfLane(string commitId)
    {
        for (var i = 0; i < _lanes.Count; i++)
        {
            var value = _lanes[i];
            if (value is not null && string.Equals(value, commitId, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    private int AllocateEmptyLane()
    {
        // Reusing the lowest free slot keeps the graph as narrow as possible.
        var empty = _lanes.IndexOf(null);
        if (empty >= 0)
        {
            return empty;
        }

        _lanes.Add(null);
        _laneColors.Add(0);
        return _lanes.Count - 1;
    }

    private void SetLane(int index, string commitId, int colorIndex)
    {
        while (_lanes.Count <= index)
        {
            _lanes.Add(null);
            _laneColors.Add(0);
        }

        _lanes[index] = commitId;
        _laneColors[index] = colorIndex;
    }

    private int AllocateColor()
    {
        var color = _nextColor % ColorCount;
        _nextColor++;
        return color;
    }

    private void TrimTrailingEmptyLanes()
    {
        // Only trailing free slots are removed; inner ones stay so later lane indexes do not
        // shift.
        for (var i = _lanes.Count - 1; i >= 0; i--)
        {
            if (_lanes[i] is not null)
            {
                break;
            }

            _lanes.RemoveAt(i);
            _laneColors.RemoveAt(i);
        }
    }
}
