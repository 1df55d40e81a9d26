using System.Linq;

namespace MultiGitGui.Core.Git;

public static class RebaseTodoTransformer
{
    public static RebaseTodoTransformResult TryApply(
        RebaseTodoDocument captured,
        RebaseTodoTransformIntent intent)
    {
        ArgumentNullException.ThrowIfNull(captured);
        ArgumentNullException.ThrowIfNull(intent);

        // Errors are collected rather than thrown so that every problem is reported together,
        // except for a malformed revision, which throws.
        var errors = new List<string>();
        var workingLines = captured.Lines.ToList();
        var capturedRows = EnumerateCommitRows(workingLines).ToList();
        var segments = BuildSegments(workingLines);

        foreach (var add in intent.Adds)
        {
            if (add.IsMerge)
            {
                errors.Add($"Range-external merge commits cannot be added to a rebase todo.");
                continue;
            }

            if (capturedRows.Any(row => SameCommit(row.Line.CommitId, add.CommitId)))
            {
                errors.Add($"Commit {add.CommitId} is already in the rebase range.");
                continue;
            }

            var validation = GitValidation.ValidateRevision(add.CommitId);
            validation.ThrowIfInvalid(nameof(intent));
        }

        // A failure here returns before any line has been edited.
        if (errors.Count > 0)
        {
            return RebaseTodoTransformResult.Fail(errors);
        }

        var capturedIds = capturedRows
            .Select(row => row.Line.CommitId)
            .Where(id => !string.IsNullOrEmpty(id))
            .Cast<string>()
            .ToList();
        var intentIds = intent.Commits.Select(commit => commit.CommitId).ToList();
        var dropped = intentIds
            .Where(id => capturedIds.All(capturedId => !SameCommit(capturedId, id)))
            .ToArray();
        var intentPresent = capturedIds
            .Where(id => intentIds.Any(intentId => SameCommit(intentId, id)))
            .ToList();
        var sourceOrder = intentIds
            .Where(id => capturedIds.Any(capturedId => SameCommit(capturedId, id)))
            .ToList();
        var orderChanged = !OrdersMatch(intentPresent, sourceOrder);

        // The segment check runs on the user's order before any edit, so a rejected plan leaves
        // the document unchanged.
        if (intent.ApplyUserOrder && CrossesSegments(sourceOrder, capturedRows, segments))
        {
            return RebaseTodoTransformResult.Fail(new[]
            {
                "Reordering commits across merge topology is not allowed."
            });
        }

        foreach (var planned in intent.Commits)
        {
            var row = capturedRows.FirstOrDefault(candidate =>
                SameCommit(candidate.Line.CommitId, planned.CommitId));
            if (row is null)
            {
                continue;
            }

            // Merge lines can only be kept, reworded or dropped. They are handled separately and
            // never receive a plain action.
            if (row.Line.Action == RebaseTodoAction.Merge)
            {
                ApplyMergeIntent(workingLines, row.Index, planned, errors);
                continue;
            }

            if (!RebaseTodoDocument.IsCommitAction(row.Line.Action))
            {
                continue;
            }

            if (planned.Action == RebaseTodoAction.Merge)
            {
                errors.Add($"Commit {planned.CommitId} cannot be turned into a merge todo line.");
                continue;
            }

            // The row index is still valid here because only whole lines are replaced before
            // reordering and insertion.
            workingLines[row.Index] = row.Line with
            {
                Action = planned.Action,
                Dirty = true
            };
        }

        // Reordering must precede InsertAdd, which inserts lines and would shift the indices held
        // in segments.
        if (intent.ApplyUserOrder)
        {
            ReorderWithinSegments(workingLines, segments, sourceOrder);
        }

        foreach (var add in intent.Adds.Where(item => !item.IsMerge))
        {
            InsertAdd(workingLines, segments, add, errors);
        }

        // Segments are rebuilt because insertion and reordering changed the line layout. Squash
        // and fixup fold into the preceding commit, so neither may open a segment.
        var finalRows = EnumerateCommitRows(workingLines).ToList();
        foreach (var segment in BuildSegments(workingLines))
        {
            var firstAction = finalRows
                .FirstOrDefault(row => segment.Contains(row.Index) && RebaseTodoDocument.IsCommitAction(row.Line.Action))
                ?.Line.Action;
            if (firstAction is RebaseTodoAction.Squash or RebaseTodoAction.Fixup)
            {
                errors.Add("The first rebase todo entry in a segment cannot be squash or fixup.");
            }
        }

        if (errors.Count > 0)
        {
            return RebaseTodoTransformResult.Fail(errors);
        }

        var document = captured.WithLines(workingLines);
        var messageFiles = CollectMessages(document, intent);
        return new RebaseTodoTransformResult
        {
            Succeeded = true,
            Document = document,
            MessageFiles = messageFiles,
            Reconciliation = new RebaseTodoReconciliation
            {
                DroppedByGit = dropped,
                OrderChanged = orderChanged
            }
        };
    }

    /// <summary>
    /// Returns true for a case-insensitive exact match, or when the shorter id is a prefix of the
    /// longer with at least 4 characters. For example, "abc1" matches "ABC12345", while "abc" does
    /// not match "abcdef". A null or empty id never matches anything, including another empty id.
    /// </summary>
    public static bool SameCommit(string? left, string? right)
    {
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
        {
            return false;
        }

        if (left.Equals(right, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var shorter = left.Length <= right.Length ? left : right;
        var longer = left.Length <= right.Length ? right : left;
        return shorter.Length >= 4 &&
            longer.StartsWith(shorter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only pick, reword and drop are accepted for a merge line. Pick keeps the line as it is,
    /// reword adds the -c flag, and drop turns the line into a comment rather than removing it.
    /// </summary>
    private static void ApplyMergeIntent(
        List<RebaseTodoLine> lines,
        int index,
        RebaseCommitIntent planned,
        List<string> errors)
    {
        switch (planned.Action)
        {
            case RebaseTodoAction.Pick:
                break;
            case RebaseTodoAction.Reword:
                lines[index] = lines[index] with
                {
                    MergeFlag = "-c",
                    Dirty = true
                };
                break;
            case RebaseTodoAction.Drop:
                lines[index] = lines[index] with
                {
                    IsComment = true,
                    Dirty = true
                };
                break;
            default:
                errors.Add($"A merge commit cannot be {planned.Action.ToString().ToLowerInvariant()}.");
                break;
        }
    }

    /// <summary>
    /// Inserts a pick just after the highest index in the last segment, which may fall after that
    /// segment's trailing blank or comment lines. The new index is added to the segment, so a
    /// second add lands after the first and the adds keep their order.
    /// </summary>
    private static void InsertAdd(
        List<RebaseTodoLine> lines,
        IReadOnlyList<HashSet<int>> segments,
        RebaseExternalPick add,
        List<string> errors)
    {
        if (segments.Count == 0)
        {
            errors.Add("There is no linear todo segment to receive an added commit.");
            return;
        }

        var insertIndex = segments[^1].Max() + 1;
        var line = RebaseTodoDocument.CreateCommitLine(
            RebaseTodoAction.Pick,
            add.CommitId,
            add.Subject);
        lines.Insert(insertIndex, line);
        segments[^1].Add(insertIndex);
    }

    /// <summary>
    /// Rows inside a segment are reordered only when the desired order names every commit slot in
    /// it. Otherwise the segment is left alone. Blank and comment lines keep their positions. For
    /// example, slots [3,4,5] holding A,B,C with order C,A,B give orderedSlots [5,3,4], so C,A,B
    /// are written back into 3,4,5.
    /// </summary>
    private static void ReorderWithinSegments(
        List<RebaseTodoLine> lines,
        IReadOnlyList<HashSet<int>> segments,
        IReadOnlyList<string> intentPresent)
    {
        foreach (var segment in segments)
        {
            var slots = Enumerable.Range(0, lines.Count)
                .Where(index => segment.Contains(index) &&
                    RebaseTodoDocument.IsCommitAction(lines[index].Action))
                .ToArray();
            if (slots.Length <= 1)
            {
                continue;
            }

            // FirstOrDefault falls back to -1 for an id not in this segment, and that value is
            // then filtered out. Distinct stops two prefix ids that match the same slot from
            // counting twice.
            var orderedSlots = intentPresent
                .Select(id => slots.FirstOrDefault(slot => SameCommit(lines[slot].CommitId, id), -1))
                .Where(slot => slot >= 0)
                .Distinct()
                .ToList();
            if (orderedSlots.Count != slots.Length)
            {
                continue;
            }

            // Rows are copied into an array first so that writing back into the slots doesn't read
            // lines that were already overwritten.
            var rows = orderedSlots.Select(slot => lines[slot]).ToArray();
            for (var index = 0; index < slots.Length; index++)
            {
                lines[slots[index]] = rows[index] with { Dirty = true };
            }
        }
    }

    /// <summary>
    /// Walks the given order while tracking the segment of each commit, and returns true if the
    /// walk goes back to an earlier segment or returns to one it has left. For example, segments
    /// 0,0,1 pass, while 0,1,0 and 1,0 fail. Commits outside every segment, such as merge lines,
    /// are skipped.
    /// </summary>
    private static bool CrossesSegments(
        IReadOnlyList<string> intentPresent,
        IReadOnlyList<CommitRow> commitRows,
        IReadOnlyList<HashSet<int>> segments)
    {
        var segmentByCommit = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
        {
            foreach (var row in commitRows)
            {
                if (row.Line.CommitId is null || !segments[segmentIndex].Contains(row.Index))
                {
                    continue;
                }

                segmentByCommit[row.Line.CommitId] = segmentIndex;
            }
        }

        var sequence = new List<int>();
        foreach (var id in intentPresent)
        {
            var row = commitRows.FirstOrDefault(candidate =>
                SameCommit(candidate.Line.CommitId, id));
            if (row?.Line.CommitId is null || !segmentByCommit.TryGetValue(row.Line.CommitId, out var segment))
            {
                continue;
            }

            if (sequence.Count > 0 &&
                sequence[^1] != segment &&
                sequence.Contains(segment))
            {
                return true;
            }

            if (sequence.Count > 0 && segment < sequence[^1])
            {
                return true;
            }

            if (sequence.Count == 0 || sequence[^1] != segment)
            {
                sequence.Add(segment);
            }
        }

        return false;
    }

    private static bool OrdersMatch(
        IReadOnlyList<string> captured,
        IReadOnlyList<string> intent)
    {
        if (captured.Count != intent.Count)
        {
            return false;
        }

        for (var index = 0; index < captured.Count; index++)
        {
            if (!SameCommit(captured[index], intent[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A commit line opens a segment or extends the open one. A blank or comment line joins only an
    /// open segment, so blanks before the first commit belong to none. Any other line closes the
    /// open segment.
    /// </summary>
    private static List<HashSet<int>> BuildSegments(IReadOnlyList<RebaseTodoLine> lines)
    {
        var segments = new List<HashSet<int>>();
        HashSet<int>? current = null;

        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (RebaseTodoDocument.IsCommitAction(line.Action))
            {
                current ??= [];
                current.Add(index);
                continue;
            }

            if (line.IsBlank || line.IsComment)
            {
                current?.Add(index);
                continue;
            }

            if (current is { Count: > 0 })
            {
                segments.Add(current);
            }

            current = null;
        }

        if (current is { Count: > 0 })
        {
            segments.Add(current);
        }

        return segments;
    }

    /// <summary>
    /// Lists every line with a commit action or a merge action together with its index, so merge
    /// lines are included in duplicate checks and action updates.
    /// </summary>
    private static IEnumerable<CommitRow> EnumerateCommitRows(IReadOnlyList<RebaseTodoLine> lines)
    {
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (RebaseTodoDocument.IsCommitAction(line.Action) || line.Action == RebaseTodoAction.Merge)
            {
                yield return new CommitRow(index, line);
            }
        }
    }

    /// <summary>
    /// Collects the new message for each reword, squash or -c merge line in document order. Lines
    /// whose intent has no message are skipped, so the result can be shorter than the number of
    /// such lines.
    /// </summary>
    private static IReadOnlyList<string> CollectMessages(
        RebaseTodoDocument document,
        RebaseTodoTransformIntent intent)
    {
        var messages = new List<string>();
        foreach (var line in document.Lines)
        {
            if (line.Action is not (RebaseTodoAction.Reword or RebaseTodoAction.Squash) &&
                line.MergeFlag != "-c")
            {
                continue;
            }

            var intentMessage = intent.Commits
                .FirstOrDefault(commit => SameCommit(commit.CommitId, line.CommitId))
                ?.NewMessage;
            if (!string.IsNullOrEmpty(intentMessage))
            {
                messages.Add(intentMessage);
            }
        }

        return messages;
    }

    private sealed record CommitRow(int Index, RebaseTodoLine Line);
}
