using MultiGitGui.Core.Storage;
using System.Text.Json.Serialization;

namespace MultiGitGui.Core.Git;

/// <summary>Persisted metadata for a native GUI rebase session.</summary>
public sealed class RebaseSessionState
{
    /// <summary>
    /// Bumped when persisted fields change meaning; schema 2 added the replay engine fields below.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Defaults to the current version so a freshly constructed state saves as schema 2; a loaded
    /// file keeps whatever version it was written with.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>Branch being rebased.</summary>
    public string TargetBranch { get; set; } = null!;

    /// <summary>Resolved ref or commit being replayed onto (--upstream).</summary>
    public string Upstream { get; set; } = "";

    /// <summary>--onto pin.</summary>
    public string Onto { get; set; } = null!;

    /// <summary>
    /// When true the rebase replays from the root commit, so Upstream may stay empty.
    /// </summary>
    public bool Root { get; set; }

    public GitSwitch Autostash { get; set; }

    public GitSwitch Autosquash { get; set; }

    public GitSwitch RebaseMerges { get; set; }

    public bool ForceReplay { get; set; }

    public bool KeepEmpty { get; set; }

    public RebaseEmptyPolicy EmptyPolicy { get; set; }

    public GitSwitch ReapplyCherryPicks { get; set; }

    public GitSwitch UpdateRefs { get; set; }

    public GitSwitch GpgSign { get; set; }

    public SquashDatePolicy SquashDate { get; set; }

    /// <summary>Commits removed by git --autosquash before GUI capture. Informational only.</summary>
    public List<string> DroppedByGit { get; set; } = new();

    /// <summary>Plan head supplied when the session is created from a start spec.</summary>
    public string PlanHead { get; set; } = null!;

    /// <summary>True when the session has unclassified git-authored todo context.</summary>
    public bool HasMaterialDelta { get; set; }

    public bool ReconciliationAccepted { get; set; }

    public bool OrderChanged { get; set; }

    /// <summary>
    /// Completed and Aborted are separate flags; the shown code does not tie them together.
    /// </summary>
    public bool Completed { get; set; }

    public bool Aborted { get; set; }

    /// <summary>
    /// OriginalHead and OriginalBranch come from the older schema; abort restore uses the
    /// OriginalCheckout fields instead.
    /// </summary>
    public string OriginalHead { get; set; } = null!;

    public string OriginalBranch { get; set; } = null!;

    public string CompletedHead { get; set; } = null!;

    public List<string> MessageFiles { get; set; } = new();

    /// <summary>
    /// Position within MessageFiles, kept alongside the list so progress through it survives a
    /// reload.
    /// </summary>
    public int MessageFileIndex { get; set; }

    public DateTimeOffset? StartedUtc { get; set; }

    public DateTimeOffset? FinishedUtc { get; set; }

    /// <summary>
    /// Number of commits rewritten so far.
    /// </summary>
    public int RewrittenCount { get; set; }

    // --- Workbench replay engine fields (schema 2) ---

    /// <summary>Zero-based index into the accepted todo; the next entry the engine will replay.</summary>
    public int NextIndex { get; set; }

    /// <summary>Pinned hash of Onto.</summary>
    public string OntoHash { get; set; } = null!;

    /// <summary>Original checkout branch or "HEAD" (detached). Used for abort restore.</summary>
    public string OriginalCheckoutBranch { get; set; } = null!;

    /// <summary>Original checkout head SHA. Used for abort restore.</summary>
    public string OriginalCheckoutHead { get; set; } = null!;

    /// <summary>True while the engine is actively replaying todo entries.</summary>
    public bool ReplayActive { get; set; }

    /// <summary>Set when the engine stops at a conflict or other pause boundary.</summary>
    public RebaseReplayPause? Pause { get; set; }

    /// <summary>True when --autostash stashed dirty worktree at start.</summary>
    public bool DidAutostash { get; set; }

    /// <summary>Assembled squash-group message.</summary>
    public string SquashMessage { get; set; } = null!;

    /// <summary>Resolved SHA of the first entry of the current squash group.</summary>
    public string SquashFirstSha { get; set; } = null!;

    // --- internal helpers ---

    [Obsolete("Native-sequencer path. The workbench replay engine (ADR-0054) cherry-picks instead of running git rebase.")]
    public RebaseRequest ToRequest() => new()
    {
        Upstream = Upstream,
        Branch = TargetBranch,
        Onto = Onto,
        Root = Root,
        Interactive = true,
        Autostash = Autostash,
        Autosquash = Autosquash,
        RebaseMerges = RebaseMerges,
        ForceReplay = ForceReplay,
        KeepEmpty = KeepEmpty,
        EmptyPolicy = EmptyPolicy,
        ReapplyCherryPicks = ReapplyCherryPicks,
        UpdateRefs = UpdateRefs,
        GpgSign = GpgSign,
        SquashDate = SquashDate,
        MessageFiles = MessageFiles
    };

    /// <summary>
    /// Copies only the start options and the plan head; progress, checkout and replay fields keep
    /// their defaults until the engine fills them. A null spec upstream is stored as an empty
    /// string, matching the property default. The capture path knows no plan head yet and leaves
    /// it empty.
    /// </summary>
    public static RebaseSessionState FromSpec(RebaseStartSpec spec, string planHead = "") => new()
    {
        SchemaVersion = CurrentSchemaVersion,
        TargetBranch = spec.TargetBranch,
        Upstream = spec.Upstream ?? "",
        Onto = spec.Onto,
        Root = spec.Root,
        Autostash = spec.Autostash,
        Autosquash = spec.Autosquash,
        RebaseMerges = spec.RebaseMerges,
        ForceReplay = spec.ForceReplay,
        KeepEmpty = spec.KeepEmpty,
        EmptyPolicy = spec.EmptyPolicy,
        ReapplyCherryPicks = spec.ReapplyCherryPicks,
        UpdateRefs = spec.UpdateRefs,
        GpgSign = spec.GpgSign,
        SquashDate = spec.SquashDate,
        PlanHead = planHead
    };

    /// <summary>
    /// Hashes of helper files, keyed by path (ordinal comparison).
    /// </summary>
    public Dictionary<string, string> HelperHashes { get; set; } = new(StringComparer.Ordinal);
}
