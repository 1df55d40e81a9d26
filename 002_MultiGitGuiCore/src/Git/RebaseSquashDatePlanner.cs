using System.Globalization;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Interleaves <c>exec git commit --amend --date=…</c> lines after squash groups.
/// Superseded by workbench replay rewrite.
/// </summary>
[Obsolete("Native-sequencer exec path. The workbench replay engine (ADR-0054) uses commit --date.")]
public static class RebaseSquashDatePlanner
{
    /// <summary>
    /// Dates is in group order, one entry per run; the entries stay null unless the policy is
    /// Latest.
    /// </summary>
    public sealed record Result
    {
        public bool Succeeded { get; init; }
        public RebaseTodoDocument? Document { get; init; }
        public IReadOnlyList<string?> Dates { get; init; } = [];
        public IReadOnlyList<string> Errors { get; init; } = [];

        /// <summary>
        /// Document stays null on failure.
        /// </summary>
        public static Result Fail(params string[] errors) =>
            new() { Succeeded = false, Errors = errors };
    }

    public static Result TryApply(
        RebaseTodoDocument document,
        SquashDatePolicy policy,
        string helperPath,
        IReadOnlyDictionary<string, DateTimeOffset> authorDates)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(authorDates);

        if (policy == SquashDatePolicy.Keep)
        {
            return new Result { Succeeded = true, Document = document };
        }

        if (string.IsNullOrWhiteSpace(helperPath))
        {
            return Result.Fail("A squash-date helper path is required.");
        }

        // The copy takes the exec inserts, so the caller's document is not changed.
        var lines = document.Lines.ToList();
        // Collect insertion indices (exec after each squash group, before next pick).
        var inserts = new List<(int After, int GroupIndex)>();
        var dates = new List<string?>();
        // The index of the newest squash or fixup line in the open run, or -1 when no run is open.
        var lastSquash = -1;
        string? lastSquashId = null;
        var group = 0;

        // Example: pick A, squash B, fixup C, pick D gives one insert after index 2 with group 1,
        // dated from C; groups are numbered from 1.
        void CloseGroup()
        {
            if (lastSquash < 0)
            {
                return;
            }

            inserts.Add((lastSquash, ++group));
            if (policy == SquashDatePolicy.Latest)
            {
                if (lastSquashId is not null
                    && TryResolveDate(lastSquashId, authorDates, out var when))
                {
                    dates.Add(FormatGitDate(when));
                }
                else
                {
                    dates.Add(null);
                }
            }
            else
            {
                dates.Add(null);
            }

            lastSquash = -1;
            lastSquashId = null;
        }

        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            // Actions that match neither branch leave an open run open.
            if (line.Action is RebaseTodoAction.Pick or RebaseTodoAction.Reword or RebaseTodoAction.Edit)
            {
                CloseGroup();
                continue;
            }

            if (line.Action is RebaseTodoAction.Squash or RebaseTodoAction.Fixup)
            {
                lastSquash = index;
                lastSquashId = line.CommitId;
            }
        }

        CloseGroup();

        if (policy == SquashDatePolicy.Latest && dates.Any(date => date is null) && inserts.Count > 0)
        {
            return Result.Fail(
                "Latest squash dates need an author date for each squash or fixup group.");
        }

        // Inserting from the highest index down keeps the lower indices valid; inserts after 2 and
        // 5 land at 6 first, then at 3.
        foreach (var (after, groupIndex) in inserts.OrderByDescending(item => item.After))
        {
            var exec = RebaseSessionEditor.FormatSquashDateExec(helperPath, groupIndex);
            lines.Insert(after + 1, RebaseTodoDocument.CreateExecLine(exec));
        }

        return new Result
        {
            Succeeded = true,
            Document = document.WithLines(lines),
            Dates = dates
        };
    }

    /// <summary>
    /// Tries an exact key first, then returns the first key that SameCommit matches, in the
    /// dictionary's enumeration order.
    /// </summary>
    private static bool TryResolveDate(
        string commitId,
        IReadOnlyDictionary<string, DateTimeOffset> authorDates,
        out DateTimeOffset when)
    {
        if (authorDates.TryGetValue(commitId, out when))
        {
            return true;
        }

        foreach (var (key, value) in authorDates)
        {
            if (RebaseTodoTransformer.SameCommit(key, commitId))
            {
                when = value;
                return true;
            }
        }

        when = default;
        return false;
    }

    /// <summary>
    /// The invariant culture keeps the separators fixed across locales; zzz writes the offset as,
    /// for example, +02:00.
    /// </summary>
    private static string FormatGitDate(DateTimeOffset when) =>
        when.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
}
